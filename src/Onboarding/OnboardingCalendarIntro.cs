/*
 * Onboarding step that shows the daily login calendar. Entering Active opens the calendar and
 * wires its dismiss buttons to OnClickedOk. That method sends OK to the calendar UI and Deactivate
 * to this step, and reaching Finished completes and destroys the step.
 */
namespace Onboarding
{
  using UnityEngine;

  public class OnboardingCalendarIntro : OnboardingStep
  {
    public override bool SendEvent(string e)
    {
      if (SM.HasTransition(e))
      {
        SM.SendEvent(e);
        return true;
      }

      return false;
    }

    public void OnClickedOk()
    {
      Singleton<DailyLoginUI>.Instance.SM.SendEvent("OK");
      SM.SendEvent("Deactivate");
    }

    public override void OnStateMachineStateChange(StateMachine.StateChange change)
    {
      base.OnStateMachineStateChange(change);

      if (change.To == "Active")
      {
        DestroyUIElement();

        // The calendar is only opened when its UI singleton exists. Otherwise the step sits in
        // Active with nothing shown.
        if (Singleton<DailyLoginUI>.Instance)
        {
          SingletonConfig<DailyLogin>.Instance.ShowOnboardingLoginCalendar();
          Singleton<DailyLoginUI>.Instance.SetupOnboardingDismissButtons(OnClickedOk);
        }
      }
      else if (change.To == "Finished")
      {
        DestroyUIElement();
        SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
        Destroy(gameObject);
      }
    }

    public override bool NeedsToComplete(string e)
    {
      // While this step is active, the manager's HasCompleted returns false for
      // ShowCalendarLoginTease.
      if (e == "ShowCalendarLoginTease")
      {
        return true;
      }

      return false;
    }
  }
}
