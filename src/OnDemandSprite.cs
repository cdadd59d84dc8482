using UnityEngine;

// On-demand reference to a sprite.
[System.Serializable]
public class OnDemandSprite : OnDemandReference<Sprite, Sprite> { }
