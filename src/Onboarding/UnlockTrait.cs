/*
 * Onboarding step that leads the player to the tavern's first ability action. While SM is outside
 * Inactive and Finished, the tavern offers only ForcedArchetype. In Inactive, Update sends
 * ObjectiveOpenPartyScreen once unlockQuest is active and the quest UI is idle. Intro then leaves
 * only the heroes button usable and hides the map locations, Unlock restores them and pulses the
 * first ability action, and Finished undoes the tavern changes before completing the step.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class UnlockTrait : OnboardingStep, IOverrideTavernHeroes, IDisableMapItems
	{
		public Archetype ForcedArchetype;

		public Quest unlockQuest;

		public Archetype GetAllowedArchetype(bool hiring)
		{
			return ForcedArchetype;
		}

		/// <summary>
		/// No map location is ever disabled by this step.
		/// </summary>
		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			return false;
		}

		public bool RestrictTavernHeroes(bool hiring)
		{
			return SM.CurrentState != "Inactive" && SM.CurrentState != "Finished";
		}

		public override bool SendEvent(string e)
		{
			// HideHeroManagement is set before the transition check, so Map sets it even when SM
			// has no Map transition; Intro clears it again.
			if (e == "Map")
			{
				Singleton<FrontEnd>.Instance.HideHeroManagement = true;
			}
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
			// All four conditions are checked again on every frame while SM stays Inactive.
			if (SM.CurrentState == "Inactive" && Singleton<QuestUI>.Instance && Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" && SingletonConfig<QuestManager>.Instance.ActiveQuests.Find((Quest x) => x.Id == unlockQuest.Id))
			{
				SingletonConfig<OnboardingManager>.Instance.SendEvent("ObjectiveOpenPartyScreen");
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Intro")
			{
				Singleton<FrontEnd>.Instance.HideHeroManagement = false;
				CreateNextMessageUI(null);
				EnableButton(Singleton<FrontEnd>.Instance.heroesSideButton);
				DisableButton(Singleton<FrontEnd>.Instance.missionsSideButton);
				Singleton<MapHeaderUI>.Instance.store.DisableButton();
				DisableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
				MapLocation[] mapLocations = Singleton<WorldMap>.Instance.mapLocations.ToArray();
				foreach (MapLocation mapLocation in mapLocations)
				{
					mapLocation.SetTrigger("Disappear");
				}
			}
			else if (change.To == "Unlock")
			{
				UIPulse heroesButtonPulse = Singleton<FrontEnd>.Instance.heroesSideButton.GetComponentInChildren<Button>().gameObject.GetComponent<UIPulse>();
				if (heroesButtonPulse)
				{
					heroesButtonPulse.Remove();
				}
				AbilityUIElement[] abilityElements = Singleton<TavernUI>.Instance.content.GetComponentsInChildren<AbilityUIElement>();
				if (abilityElements.Length > 0)
				{
					// Only the first AbilityUIElement under the tavern content is pulsed, and only
					// if one exists; Finished removes that pulse.
					abilityElements[0].action.gameObject.AddComponent<UIPulse>();
				}
				// The back button stays hidden and the dimmer non-interactive until Finished
				// restores both.
				Singleton<TavernUI>.Instance.backButton.gameObject.SetActive(false);
				Singleton<TavernUI>.Instance.dimmerButton.interactable = false;
				EnableButton(Singleton<FrontEnd>.Instance.missionsSideButton);
				Singleton<MapHeaderUI>.Instance.store.EnableButton();
				EnableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
				MapLocation[] mapLocations = Singleton<WorldMap>.Instance.mapLocations.ToArray();
				foreach (MapLocation mapLocation in mapLocations)
				{
					mapLocation.SetTrigger("Appear");
				}
				DestroyUIElement();
				CreateNextMessageUI(null);
			}
			// This is a separate if, not part of the chain above; Finished also shows heroBoard.
			if (change.To == "Finished")
			{
				AbilityUIElement[] abilityElements = Singleton<TavernUI>.Instance.content.GetComponentsInChildren<AbilityUIElement>();
				if (abilityElements.Length > 0)
				{
					UIPulse actionPulse = abilityElements[0].action.gameObject.GetComponent<UIPulse>();
					if (actionPulse)
					{
						actionPulse.Remove();
					}
				}
				Singleton<TavernUI>.Instance.backButton.gameObject.SetActive(true);
				Singleton<TavernUI>.Instance.dimmerButton.interactable = true;
				Singleton<TavernUI>.Instance.heroBoard.SetActive(true);
				DestroyUIElement();
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				Object.Destroy(base.gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			// AllowTrainHeroes is required in every state, while InteractWithMap and ShopUnlocked
			// are required only once SM leaves Inactive.
			if (e == "AllowTrainHeroes")
			{
				return true;
			}
			if (SM.CurrentState != "Inactive")
			{
				if (e == "InteractWithMap")
				{
					return true;
				}
				if (e == "ShopUnlocked")
				{
					return true;
				}
			}
			return false;
		}
	}
}
