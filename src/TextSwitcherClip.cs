/*
 * Timeline clip that gives each playable its own clone of the text settings template; Blending
 * lets overlapping clips be weighted against each other.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[Serializable]
public class TextSwitcherClip : PlayableAsset, ITimelineClipAsset
{
	public TextSwitcherBehaviour template = new TextSwitcherBehaviour ();

	public ClipCaps clipCaps { get { return ClipCaps.Blending; } }

	public override Playable CreatePlayable (PlayableGraph graph, GameObject owner)
	{
		var playable = ScriptPlayable<TextSwitcherBehaviour>.Create (graph, template);
		
		return playable;
	}
}
