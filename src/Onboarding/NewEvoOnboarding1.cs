/*
 * First evolution step. SendEvent withholds Map and CloseQuestScreen while the Apothecary is
 * unavailable or daily login is pending. Intro activates the evolution UI and makes its collect
 * button send Deactivate to SM. Finished completes the step with a callback that shows the
 * EvoSecondStep rewards.
 */
using System;
namespace Onboarding
{
	public class NewEvoOnboarding1 : OnboardingStep
	{
		public override bool SendEvent(string e)
		{
			// Pending means a DailyLogin instance exists and either its calendar can show or the
			// player lacks its required onboarding step.
			bool dailyLoginPending = SingletonConfig<DailyLogin>.Instance && (SingletonConfig<DailyLogin>.Instance.CanShowDailyLoginCalendar() || !Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(SingletonConfig<DailyLogin>.Instance.onboardingStepRequirement));
			if ((e == "Map" || e == "CloseQuestScreen") && (!FrontEnd.IsLocationAvailable(FrontEnd.MapLocation.Apothecary) || dailyLoginPending))
			{
				return false;
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Intro")
			{
				DestroyUIElement();
				if (Singleton<EvoOnboardingUI>.Instance)
				{
					Singleton<EvoOnboardingUI>.Instance.SM.SendEvent("Activate");
					// Clearing listeners first keeps handlers from stacking if Intro is entered
					// again.
					Singleton<EvoOnboardingUI>.Instance.collectRewardsButton.onClick.RemoveAllListeners();
					Singleton<EvoOnboardingUI>.Instance.collectRewardsButton.onClick.AddListener(delegate
					{
						SM.SendEvent("Deactivate");
					});
				}
			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this, delegate
				{
					Singleton<EvoOnboardingUI>.Instance.ShowRewards("EvoSecondStep");
				});
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}
	}
}
