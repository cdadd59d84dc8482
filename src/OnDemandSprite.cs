using UnityEngine;

/// <summary>
/// On-demand reference to a sprite.
/// </summary>
[System.Serializable]
public class OnDemandSprite : OnDemandReference<Sprite, Sprite> { }
