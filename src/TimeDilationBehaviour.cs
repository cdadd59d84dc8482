/*
 * Holds the timeScale value for one clip, which defaults to 1.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[Serializable]
public class TimeDilationBehaviour : PlayableBehaviour
{	
	public float timeScale = 1f;
}
