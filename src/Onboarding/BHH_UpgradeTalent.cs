/*
 * Guides the player through upgrading one talent on the initial archetype. The state machine moves
 * through Intro, HeroManagement, TalentScreen, UpgradeTalent, CloseHeroManagement and Finished. On
 * each state change, OnStateMachineStateChange locks or unlocks hero-management buttons and moves
 * the tap prompt. SendEvent passes an event to the state machine only when the current state has a
 * transition for it, and holds "Map" back until the configured dungeon has bit 0 of its star mask
 * set. Update checks the initial archetype's abilities every frame and, once the talent matches,
 * completes the step and destroys it.
 */
using UnityEngine;
using System.Collections.Generic;



namespace Onboarding
{
	public class BHH_UpgradeTalent : OnboardingStep
	{
		public Dungeon dungeonToHaveCompleted;
		public ArchetypeAbility talentToUpgrade;

		public override bool SendEvent(string e)
		{
			// Bit 0 of the mask from GetDungeonStars must be set before "Map" is forwarded. For
			// example, a mask of 6 (binary 110) gives 6 & 1 = 0, so the event is refused and false
			// is returned.
			if (e == "Map" && (SingletonConfig<DungeonManager>.Instance.GetDungeonStars(dungeonToHaveCompleted) & 0x1) == 0)
			{
				return false;
			}

			// An event with no transition from the current state is reported as unhandled instead
			// of being sent.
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

			for (int i = 0; i < Singleton<Session>.Instance.Player.Archetypes.Count; i++)
			{
				// Only the archetype whose Id equals the configured initial archetype's Id is
				// checked. The check also needs a HeroManagementUI instance that is not open.
				if (Singleton<Session>.Instance.Player.Archetypes[i].Id == SingletonConfig<ArchetypeManager>.Instance.initialArchetype.Id && Singleton<HeroManagementUI>.Instance && !Singleton<HeroManagementUI>.Instance.IsOpen())
				{
					List<ArchetypeAbility> abilities = Singleton<Session>.Instance.Player.Archetypes[i].Abilities;
					for (int j = 0; j < abilities.Count; j++)
					{
						// Abilities are matched to talentToUpgrade by Id. A match records the step
						// with OnboardingManager and then destroys this GameObject.
						if (abilities[j].Id == talentToUpgrade.Id && (abilities[j].Level >= 0))
						{
							SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);

							Destroy(this.gameObject);
						}
					}
				}
			}

			// This runs on every frame spent in Intro, not only once on entering it.
			if (this.SM.CurrentState == "Intro")
			{
				this.CreateTapOnHeroesSideButton();
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "Intro")
			{
				// The missions side button stays off for the whole step; Finished re-enables it.
				Singleton<FrontEnd>.Instance.missionsSideButton.DisableButton();
			}

			if (change.To == "HeroManagement")
			{
				// Selects the initial archetype, the same one Update watches. It then disables the
				// back, cards and train buttons so the talents button is the only way forward.
				Singleton<HeroManagementUI>.Instance.SelectArchetype(SingletonConfig<ArchetypeManager>.Instance.initialArchetype);

				DisableButton(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.cardsButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.trainArchetype.trainButton.gameObject);
				CreateNextMessageUI();

				CreateTapHere(Singleton<HeroManagementUI>.Instance.talentsButton.gameObject);
			}
			else if (change.To == "TalentScreen")
			{
				DestroyTapHere();
				CreateNextMessageUI();

				DisableButton(Singleton<HeroManagementUI>.Instance.talentsButton.gameObject);

				// Every talent tree node is scanned. Only the node whose ability Id equals
				// talentToUpgrade gets the tap prompt, and no node gets it when talentToUpgrade is
				// null.
				TalentTreeNodeUI[] nodes = Singleton<HeroManagementUI>.Instance.talentTree.content.GetComponentsInChildren<TalentTreeNodeUI>();
				for (int i = 0; i < nodes.Length; i++)
				{
					if (this.talentToUpgrade != null && nodes[i].ability.Id == talentToUpgrade.Id)
					{
						CreateTapHere(nodes[i].gameObject);
					}
				}
			}
			else if (change.To == "UpgradeTalent")
			{
				DestroyUIElement();
				CreateTapHere(Singleton<HeroManagementUI>.Instance.talentTree.upgradeUI.upgradeButton.gameObject);

				// The upgradeUI root's own Button, if it has one, is made non-interactable, which
				// leaves the prompted upgrade button as the target.
				UnityEngine.UI.Button ability_upgradeBtn = Singleton<HeroManagementUI>.Instance.talentTree.upgradeUI.GetComponent<UnityEngine.UI.Button>();
				if (ability_upgradeBtn != null)
				{
					ability_upgradeBtn.interactable = false;
				}
			}
			else if (change.To == "CloseHeroManagement")
			{
				DestroyTapHere();

				// The back button was disabled on entering HeroManagement; it is re-enabled here
				// so the player can leave.
				EnableButton(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
				CreateTapHere(Singleton<HeroManagementUI>.Instance.backButton.gameObject);

			}
			else if (change.To == "Finished")
			{
				// Restores the buttons locked in earlier states. The back button was already
				// re-enabled in CloseHeroManagement.
				Singleton<FrontEnd>.Instance.missionsSideButton.EnableButton();
				Singleton<FrontEnd>.Instance.SideBar.EnableButton();
				EnableButton(Singleton<HeroManagementUI>.Instance.cardsButton.gameObject);
				EnableButton(Singleton<HeroManagementUI>.Instance.trainArchetype.trainButton.gameObject);
				DestroyTapHere();
			}
		}

		public override bool NeedsToComplete(string e)
		{

			// InteractWithMap and CanTapHeroManagementCards return true only after the step leaves
			// Inactive. CardUpgrade and ShowHeroLevelUpProgress return true in every state.
			if (this.SM.CurrentState != "Inactive")
			{
				if (e == "InteractWithMap")
				{
					return true;
				}

				if (e == "CanTapHeroManagementCards")
				{
					return true;
				}
			}

			if (e == "CardUpgrade")
			{
				return true;
			}

			if (e == "ShowHeroLevelUpProgress")
			{
				return true;
			}

			if (e == "CanShowQuestScreen")
			{
				if (this.SM.CurrentState != "Inactive")
				{
					return true;
				}
			}

			return false;
		}

		public BHH_UpgradeTalent()
		{

		}
	}
}
