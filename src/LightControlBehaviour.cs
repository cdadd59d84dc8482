/*
 * Light settings for one clip, which a LightControlClip copies into each of its playables.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

[Serializable]
public class LightControlBehaviour : PlayableBehaviour
{
	public Color color = Color.white;
	public float intensity = 1f;
	public float bounceIntensity = 1f;
	public float range = 10f;
}
