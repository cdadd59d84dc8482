/*
 * Completes itself when a "Map" event arrives while the current chapter is something other than
 * the prologue chapter, or when its state machine reaches Finished. It disables no map location,
 * and NeedsToComplete always returns false.
 */
using UnityEngine;
using Newtonsoft.Json;

namespace Onboarding
{
	public class BreeToKnollsWood : OnboardingStep, IDisableMapItems
	{
		// Complete this step after exiting out of the tutorial prologue quest
		[JsonProperty("prologueChapterId")]
		[JsonConverter(typeof(ConfigResourceConverter))]
		public Chapter prologueChapter;

		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			return false;
		}

		public override bool SendEvent(string e)
		{
			if (e == "Map")
			{
				// A null CurrentChapter leaves the step in place. After Destroy the method keeps
				// running, because Destroy is deferred.
				if (SingletonConfig<QuestManager>.Instance.CurrentChapter && SingletonConfig<QuestManager>.Instance.CurrentChapter.Id != prologueChapter.Id)
				{
					SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
					Destroy(gameObject);
				}
			}

			// AllowRatingPrompt is accepted in any state other than Inactive without reaching the
			// state machine.
			if (this.SM.CurrentState != "Inactive" && e == "AllowRatingPrompt")
			{
				return true;
			}

			if (this.SM.HasTransition(e))
			{
				this.SM.SendEvent(e);
				return true;
			}

			return false;
		}

		protected override void Update()
		{
			base.Update();

		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "Finished")
			{
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				Destroy(gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			return false;
		}
	}
}
