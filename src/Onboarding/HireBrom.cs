/*
 * Limits tavern hiring to ForcedArchetype while this step is active. The tavern hiring queries,
 * GetAllowedArchetype and RestrictTavernHeroes, also push SM with ObjectiveOpenTavernScreen
 * whenever QuestThatActivates is among the active quests. On Finished it sends Back to the tavern
 * UI, completes the step and destroys itself.
 */
using System;
using System.Collections.Generic;
namespace Onboarding
{
	public class HireBrom : OnboardingStep, IOverrideTavernHeroes
	{
		public Archetype ForcedArchetype;

		public Quest QuestThatActivates;

		public override bool SendEvent(string e)
		{
			if (e == "Map")
			{
				// Any Map event disables the inventory side button, even when SM has no Map
				// transition.
				DisableButton(Singleton<FrontEnd>.Instance.inventorySideButton);
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				// ObjectiveOpenTavernScreen is reported as unhandled even though SM took it.
				if (e == "ObjectiveOpenTavernScreen")
				{
					return false;
				}
				return true;
			}
			return false;
		}

		public Archetype GetAllowedArchetype(bool hiring)
		{
			if (hiring)
			{
				List<Quest> activeQuests = SingletonConfig<QuestManager>.Instance.ActiveQuests;
				// For example, with the quest active this returns ForcedArchetype in any state.
				// With it inactive, the result is null while SM is Inactive and ForcedArchetype
				// otherwise. Non-hiring calls always get null.
				if (QuestThatActivates && activeQuests.Find((Quest x) => x.Id == QuestThatActivates.Id) != null)
				{
					SM.SendEvent("ObjectiveOpenTavernScreen");
					return ForcedArchetype;
				}
				if (SM.CurrentState == "Inactive")
				{
					return null;
				}
				return ForcedArchetype;
			}
			return null;
		}

		public bool RestrictTavernHeroes(bool hiring)
		{
			if (hiring)
			{
				List<Quest> activeQuests = SingletonConfig<QuestManager>.Instance.ActiveQuests;
				if (QuestThatActivates && activeQuests.Find((Quest x) => x.Id == QuestThatActivates.Id) != null)
				{
					SM.SendEvent("ObjectiveOpenTavernScreen");
				}
				if (SM.CurrentState != "Inactive")
				{
					return true;
				}
			}
			return false;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Finished")
			{
				Singleton<TavernUI>.Instance.SM.SendEvent("Back");
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			return false;
		}
	}
}
