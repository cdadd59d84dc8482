using UnityEngine;

/// <summary>
/// On-demand reference to an audio clip.
/// </summary>
[System.Serializable]
public class OnDemandAudioClip : OnDemandReference<AudioClip, AudioClip> { }
