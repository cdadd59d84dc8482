/*
 * Timeline track bound to a UI Text that accepts TextSwitcherClips and builds a
 * TextSwitcherMixerBehaviour playable with one input per clip on the track.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;

[TrackColor(0.1394896f, 0.4411765f, 0.3413077f)]
[TrackClipType(typeof(TextSwitcherClip))]
[TrackBindingType(typeof(Text))]
public class TextSwitcherTrack : TrackAsset
{
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
        return ScriptPlayable<TextSwitcherMixerBehaviour>.Create(graph, inputCount);
    }

	public override void GatherProperties( PlayableDirector director, IPropertyCollector driver )
	{
		base.GatherProperties( director, driver );
	}
}
