using UnityEngine;

// On-demand reference to an audio clip.
[System.Serializable]
public class OnDemandAudioClip : OnDemandReference<AudioClip, AudioClip> { }
