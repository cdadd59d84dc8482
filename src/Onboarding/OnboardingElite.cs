/*
 * Onboarding step that introduces elite difficulty. When the dungeon screen opens on a sequence
 * whose first dungeon is open on elite, it switches to the elite tab if needed and activates.
 * While Active it shows its messages with OK advancing, deactivates once none remain, and on
 * Finished completes and destroys itself.
 */
namespace Onboarding
{
  using System.Linq;
  using UnityEngine;

  public class OnboardingElite : OnboardingStep
  {
    public override bool SendEvent(string e)
    {
      if (e == "OpenDungeonScreen" &&
          Singleton<FrontEnd>.Instance.DungeonSequence &&
          SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(Singleton<FrontEnd>.Instance.DungeonSequence.dungeons.First(), DungeonBase.EDungeonDifficulty.ELITE))
      {
        // The elite tab is opened only when the flow's current difficulty isn't already elite.
        if (Singleton<DungeonFlow>.Instance.Difficulty != DungeonBase.EDungeonDifficulty.ELITE)
        {
          Singleton<FrontEnd>.Instance.dungeonsUI.OpenDifficultyTab(DungeonBase.EDungeonDifficulty.ELITE);
        }

        // Returns true here even when the state machine lacks an Activate transition, so the
        // manager counts the event as handled.
        SM.SendEvent("Activate");
        return true;
      }
      else if (SM.HasTransition(e))
      {
        SM.SendEvent(e);
        return true;
      }

      return false;
    }

    public void OnClickedOk()
    {
      SM.SendEvent("OK");
    }

    public override void OnStateMachineStateChange(StateMachine.StateChange change)
    {
      base.OnStateMachineStateChange(change);

      if (change.To == "Active")
      {
        DestroyUIElement();

        // When no message remains, the step deactivates instead of showing an empty message UI.
        if (HasNextMessage())
        {
          CreateNextMessageUI(OnClickedOk);
        }
        else
        {
          SM.SendEvent("Deactivate");
        }
      }

      if (change.To == "Finished")
      {
        DestroyUIElement();
        SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
        Destroy(gameObject);
      }
    }

    /// <summary>
    /// This step never holds back any event from counting as completed.
    /// </summary>
    public override bool NeedsToComplete(string e)
    {
      return false;
    }
  }
}
