/*
 * Onboarding step used during the shop: entering Active replaces any message with the next one,
 * and entering Finished clears it, completes the step and destroys its object.
 */
using UnityEngine;

namespace Onboarding
{
	public class ShopRewards : OnboardingStep
	{
		public override bool AllowUIDuringShop => true;

		/// <summary>
		/// Events reach SM only when it has a matching transition.
		/// </summary>
		public override bool SendEvent(string e)
		{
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
			if (change.To == "Active")
			{
				DestroyUIElement();
				CreateNextMessageUI(null);
			}
			if (change.To == "Finished")
			{
				DestroyUIElement();
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				Object.Destroy(base.gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			return false;
		}
	}
}
