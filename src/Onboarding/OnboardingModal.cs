/*
 * Two small onboarding steps. OnboardingModal activates on a configured event and shows its
 * conversations first, then its messages, each confirmed through OnClickedOk. It deactivates when
 * none remain and completes on Finished. OnboardingReward completes itself as soon as it receives
 * its identifier event.
 */
namespace Onboarding
{
  using Newtonsoft.Json;
  using UnityEngine;

  public class OnboardingModal : OnboardingStep
  {
    public string ActivateEvent;

    public override bool SendEvent(string e)
    {
      // The activate event is checked before transitions, so it always sends Activate, even if a
      // transition shares its name.
      if (e == ActivateEvent)
      {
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

        // Conversations take priority over messages while any remain.
        if (HasNextConversation())
        {
          CreateNextConversation(OnClickedOk);
        }
        else if (HasNextMessage())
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

    public override bool NeedsToComplete(string e)
    {
      // Until this step is destroyed and cleared from the active list, the manager's HasCompleted
      // returns false for the activate event.
      if (e == ActivateEvent)
      {
        return true;
      }

      return false;
    }
  }

  public class OnboardingReward : OnboardingStep
  {
    public string Identifier;

    public override bool SendEvent(string e)
    {
      if (e == Identifier)
      {
        SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
        Destroy(gameObject);
      }

      // Returns false even after completing, so the manager doesn't count this event as handled.
      return false;
    }
  }
}
