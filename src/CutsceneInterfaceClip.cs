/*
 * Timeline clip asset whose playables run CutsceneInterfaceBehaviour, built from the serialized
 * template so each clip keeps its own trigger settings.
 */
using System;
using UnityEngine;
using UnityEngine.Timeline;
using UnityEngine.Playables;

[Serializable]
public class CutsceneInterfaceClip : PlayableAsset, ITimelineClipAsset
{
    public CutsceneInterfaceBehaviour template = new CutsceneInterfaceBehaviour ();

    /// <summary>
    /// None declares no clip capabilities, such as blending, looping or speed change.
    /// </summary>
    public ClipCaps clipCaps { get { return ClipCaps.None; } }

    public override Playable CreatePlayable (PlayableGraph graph, GameObject owner)
    {
        var playable = ScriptPlayable<CutsceneInterfaceBehaviour>.Create (graph, template);
        var clone = playable.GetBehaviour ();
        return playable;
    }
}
