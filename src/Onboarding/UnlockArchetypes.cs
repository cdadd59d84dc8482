/*
 * Onboarding step that announces newly unlocked archetypes. Entering Map adds a
 * ProgressEventNewArchetypesUnlocked for the archetypes list, and entering NewHeroPicked completes
 * the step and destroys it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	public class UnlockArchetypes : OnboardingStep
	{
		public List<Archetype> archetypes;

		public override bool SendEvent(string e)
		{
			// Events reach SM only when it has a matching transition; all others return false.
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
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
			if (change.To == "Map")
			{
				Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventNewArchetypesUnlocked(archetypes));
			}
			else if (change.To == "NewHeroPicked")
			{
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
