/*
 * Shows a world-map introduction conversation once a prerequisite onboarding step is complete.
 * Update fires "Activate" when all of these hold: the state is Inactive, the prerequisite is done,
 * hero management is closed and the quest UI is Inactive. Entering WorldMap locks the sidebar and
 * heroes button, then opens a conversation picked by which listed archetype the player owns. Each
 * "Map" event locks the mailbox and inventory buttons, plus the store and currency buttons when
 * there is no BuyCardsBHH step. Finished unlocks these, completes the step and requests a rating
 * prompt.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Onboarding
{
	public class BHH_WorldMapIntro : OnboardingStep
	{
		/// <summary>
		/// ConfigResourceConverter resolves this from config. Both SendEvent and Update wait until
		/// the player has completed this step.
		/// </summary>
		[JsonProperty]
		[JsonConverter(typeof(ConfigResourceConverter))]
		public OnboardingStep stepToHaveCompleted = null;
		/// <summary>
		/// The position of a matching entry in this list selects the conversation shown in
		/// WorldMap.
		/// </summary>
		public List<Archetype> archetypeConversationIndex;

		public override bool SendEvent(string e)
		{
			if (e == "Map")
			{
				Singleton<FrontEnd>.Instance.mailBoxSideButton.DisableButton();
				Singleton<FrontEnd>.Instance.inventorySideButton.DisableButton();

				// Store and currency buttons are locked here only when OnboardingManager returns
				// no BuyCardsBHH step; otherwise they are left as they are.
				if (SingletonConfig<OnboardingManager>.Instance.GetStep<BuyCardsBHH>() == null)
				{
					Singleton<MapHeaderUI>.Instance.store.DisableButton();
					foreach (UnityEngine.UI.Button b in Singleton<MapHeaderUI>.Instance.currencyButtons)
					{
						b.interactable = false;
					}
				}
			}

			// The button locking above runs even before the prerequisite is met. Only forwarding
			// to the state machine is blocked.
			if (!Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(stepToHaveCompleted))
			{
				return false;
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

			// Activation is considered only while both FrontEnd and HeroManagementUI instances
			// exist.
			if (Singleton<FrontEnd>.Instance && Singleton<HeroManagementUI>.Instance)
			{
				if (this.SM.CurrentState == "Inactive" && Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(this.stepToHaveCompleted))
				{
					if (!Singleton<HeroManagementUI>.Instance.IsOpen())
					{
						if (Singleton<QuestUI>.Instance.SM.CurrentState == "Inactive")
						{
							this.SM.SendEvent("Activate");
						}
					}
				}
			}

		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "WorldMap")
			{
				Singleton<FrontEnd>.Instance.SideBar.DisableButton();
				Singleton<FrontEnd>.Instance.HeroesButton.gameObject.DisableButton();

				// The first list entry whose Id is among the player's archetypes wins. For
				// example, if the player owns only the archetype at position 2, index becomes 2;
				// if none match, it stays 0.
				int index = 0;
				for (int i = 0; i < archetypeConversationIndex.Count; i++)
				{
					if (Singleton<Session>.Instance.Player.Archetypes.Find(delegate (Archetype x) { return x.Id == archetypeConversationIndex[i].Id; }))
					{
						index = i;
						break;
					}
				}

				CreateConversationUI(index, () => OnClickOk());

			}
			else if (change.To == "Finished")
			{
				Singleton<FrontEnd>.Instance.SideBar.EnableButton();
				Singleton<FrontEnd>.Instance.HeroesButton.gameObject.EnableButton();

				DestroyUIElement();

				// Destroy is deferred to the end of the frame, so the lines after it still run.
				// The store is always re-enabled, but currency buttons are re-enabled only when no
				// BuyCardsBHH step exists.
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				Destroy(gameObject);
				Singleton<MapHeaderUI>.Instance.store.EnableButton();
				if (SingletonConfig<OnboardingManager>.Instance.GetStep<BuyCardsBHH>() == null)
				{
					foreach (UnityEngine.UI.Button b in Singleton<MapHeaderUI>.Instance.currencyButtons)
					{
						b.interactable = true;
					}
				}
				SingletonConfig<Shop>.Instance.GetComponent<RatingPrompt>().RequestShow();

			}
		}

		public override bool NeedsToComplete(string e)
		{
			if (e == "ToggleAutoBattle" || e == "CanAutoBattle")
			{
				return true;
			}

			if (e == "AllowCampaignBackButton")
			{
				return true;
			}

			if (e == "AllowQuitDungeon")
			{
				return true;
			}

			if (e == "AllowMonsterPerks")
			{
				return true;
			}

			if (e == "ShowHeroCollection")
			{
				return true;
			}

			if (e == "WorldMapUnlocked")
			{
				return true;
			}

			if (e == "ShopUnlocked")
			{
				return true;
			}

			if (e == "ShopCanOpen")
			{
				// ShopCanOpen returns true only while there is no BuyCardsBHH step; otherwise it
				// falls through to false.
				if (SingletonConfig<OnboardingManager>.Instance.GetStep<BuyCardsBHH>() == null)
				{
					return true;
				}
			}

			return false;
		}

	}
}
