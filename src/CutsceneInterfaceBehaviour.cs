/*
 * Timeline behaviour that turns a clip's start into one cutscene command: pausing, ending the
 * cutscene, advancing a shot, playing an indexed conversation or setting the ambient music volume.
 * OnBehaviourPlay finds the PlayableDirector driving the graph and hands its CutsceneInterface to
 * OnTrigger. OnTrigger fires at most once per behaviour instance, and only in play mode.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using AdvancedInspector;

[Serializable]
public class CutsceneInterfaceBehaviour : PlayableBehaviour
{
    public enum ETriggerType
    {
        Pause,
        PlayConversation,
        ReturnToGame,
        SetAmbientVolume,
        NextShot
    }

    /// <summary>
    /// Latches after the first trigger, so re-entering the clip on the same instance does not
    /// repeat the command.
    /// </summary>
    private bool hasTriggered = false;

    [SerializeField]
    private ETriggerType triggerType;

    /// <summary>
    /// Shown in the inspector only when IsConversationEvent is true, that is, for PlayConversation.
    /// </summary>
    [SerializeField, Inspect("IsConversationEvent")]
    private int conversationIndex;

    /// <summary>
    /// Volume handed to MusicManager; shown in the inspector only for SetAmbientVolume.
    /// </summary>
    [SerializeField, Inspect("IsVolumeEvent")]
    private float floatValue;

    private bool IsConversationEvent()
    {
        return triggerType == ETriggerType.PlayConversation;
    }

    private bool IsVolumeEvent()
    {
        return triggerType == ETriggerType.SetAmbientVolume;
    }

    public override void OnGraphStart (Playable playable)
    {
    }

    /// <summary>
    /// The clip's command goes to the cutscene whose director plays it, as the clip starts.
    /// </summary>
    public override void OnBehaviourPlay (Playable playable, FrameData info)
    {
        // The graph's resolver is the director that built it; the cast yields null for any other
        // resolver, and then nothing fires.
        PlayableDirector director = playable.GetGraph().GetResolver() as PlayableDirector;
        if (director)
            OnTrigger(director.GetComponent<CutsceneInterface>());
    }

    public void OnTrigger (CutsceneInterface dir)
    {
        // The Application.isPlaying check stops edit-mode previews from firing commands or using
        // up the latch.
        if (!hasTriggered && Application.isPlaying)
        {
            hasTriggered = true;

            switch(triggerType)
            {
                case ETriggerType.Pause:
                {	
                    dir.Pause();
                }
                break;
                case ETriggerType.ReturnToGame:
                {
                    dir.OnComplete();
                }
                break;
                case ETriggerType.NextShot:
                {
                    dir.NextShot();
                }
                break;
                case ETriggerType.PlayConversation:
                {
                    dir.PlayConversation(conversationIndex);
                }
                break;
                case ETriggerType.SetAmbientVolume:
                {
                    // Ambient volume goes to the MusicManager singleton instead of the cutscene,
                    // and is dropped when none exists; the latch is already set either way.
                    if (MusicManager.Instance)
                        MusicManager.Instance.SetAmbientVolume(floatValue);
                }
                break;
            }
        }
    }
}
