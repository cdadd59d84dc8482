/*
 * Timeline track bound to a Light that accepts LightControlClips and combines them through a
 * LightControlMixerBehaviour playable.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[TrackColor(0.9454092f, 0.9779412f, 0.3883002f)]
[TrackClipType(typeof(LightControlClip))]
[TrackBindingType(typeof(Light))]
public class LightControlTrack : TrackAsset
{
    /// <summary>
    /// inputCount is the number of clips on the track, so the mixer gets one input per clip.
    /// </summary>
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
        return ScriptPlayable<LightControlMixerBehaviour>.Create(graph, inputCount);
    }

	public override void GatherProperties( PlayableDirector director, IPropertyCollector driver )
	{
		base.GatherProperties( director, driver );
	}
}
