/*
 * Timeline clip that gives each playable its own clone of the template light settings; Blending
 * lets overlapping clips be weighted against each other in the track's mixer.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[Serializable]
public class LightControlClip : PlayableAsset, ITimelineClipAsset
{
	public LightControlBehaviour template = new LightControlBehaviour ();

	public ClipCaps clipCaps { get { return ClipCaps.Blending; } }

	public override Playable CreatePlayable (PlayableGraph graph, GameObject owner)
	{
		var playable = ScriptPlayable<LightControlBehaviour>.Create (graph, template);
		return playable;
	}
}
