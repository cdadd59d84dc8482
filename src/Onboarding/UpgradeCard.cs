/*
 * Runs a scripted card-upgrade tutorial on the step's state machine SM. SendEvent filters incoming
 * events, and OnStateMachineStateChange locks or unlocks front-end and card management UI as SM
 * enters each state. While SM is in CardManagement, Update polls GetMessageState every frame to
 * pick the hint to show. The target card forceUpgradeCard is pulsed and kept interactable while
 * other deck cards are disabled, then the feeder and confirm buttons pulse in turn. On Outro the
 * step marks itself complete, restores the UI and waits for the player to return to hero selection
 * before a last conversation finishes it.
 */
namespace Onboarding
{
	using System;
	using UnityEngine;

	public class UpgradeCard : OnboardingStep, IDisableMapItems
	{
		/// <summary>
		/// Cast to int as the message index for CreateMessageUI, so member order fixes which
		/// message shows: TapCard is 1, ChooseFeeders is 3. Intro and Invalid are never shown.
		/// </summary>
		private enum EMessageState
		{
			Intro,

			TapCard,

			TapUpgrade,

			ChooseFeeders,

			TapConfirm,

			Invalid
		}

		private UpgradeCard.EMessageState CurrentMessageState;

		public Card forceUpgradeCard;

		public FeederCard feederCardToUse;

		public Dungeon dungeonToHaveCompleted;

		/// <summary>
		/// Returns true only when the event was forwarded to SM. A "Map" event also hides deck
		/// management, and is dropped while dungeonToHaveCompleted lacks the THREE star flag.
		/// </summary>
		public override bool SendEvent(string e)
		{
			if (e == "Map")
			{
				Singleton<FrontEnd>.Instance.HideDeckManagement = true;
				DungeonStars dungeonStars = (DungeonStars)SingletonConfig<DungeonManager>.Instance.GetDungeonStars(dungeonToHaveCompleted);
				if ((dungeonStars & DungeonStars.THREE) == DungeonStars.NONE)
				{
					return false;
				}
			}
			// Any event is dropped while the step is still Inactive and a different dungeon from
			// dungeonToHaveCompleted is being played.
			if (Singleton<DungeonFlow>.Instance && Singleton<DungeonFlow>.Instance.Dungeon && Singleton<DungeonFlow>.Instance.Dungeon.Id != dungeonToHaveCompleted.Id && SM.CurrentState == "Inactive")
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

		/// <summary>
		/// Disables the left book map location while the step is in any SM state other than
		/// Inactive; every other location stays enabled.
		/// </summary>
		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			if (location == FrontEnd.MapLocation.LEFT_BOOK)
			{
				if (SM.CurrentState == "Inactive")
				{
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// A new message is created only when the polled state differs from the last one, after
		/// destroying the old message.
		/// </summary>
		protected override void Update()
		{
			base.Update();
			if (SM.CurrentState == "CardManagement")
			{
				UpgradeCard.EMessageState messageState = GetMessageState();
				if (messageState != CurrentMessageState)
				{
					CurrentMessageState = messageState;
					DestroyUIElement();
					if (CurrentMessageState != UpgradeCard.EMessageState.Invalid && CurrentMessageState != UpgradeCard.EMessageState.Intro)
					{
						CreateMessageUI((int)CurrentMessageState, null);
					}
				}
			}
			else if (SM.CurrentState == "Outro")
			{
				// In Outro this check runs every frame. Once card management is back in ChooseHero
				// and conversations remain, it drops the back button pulse and plays the next
				// conversation, whose end sends Finished.
				StateMachine cardManagementSM = Singleton<CardManagement>.Instance.GetComponent<StateMachine>();
				if (cardManagementSM.CurrentState == "ChooseHero" && CurrentConversation < Converstations.Count)
				{
					RemovePulse(Singleton<CardManagement>.Instance.backButton.gameObject);
					CreateNextConversation(delegate
					{
						SM.SendEvent("Finished");
					});
				}
			}
		}

		/// <summary>
		/// Maps card management's current state to a hint and, as a side effect of each poll, moves
		/// pulses between buttons; any other or missing state gives Invalid.
		/// </summary>
		private UpgradeCard.EMessageState GetMessageState()
		{
			if (Singleton<CardManagement>.Instance)
			{
				StateMachine cardManagementSM = Singleton<CardManagement>.Instance.GetComponent<StateMachine>();
				if (cardManagementSM)
				{
					if (cardManagementSM.CurrentState == "ChooseHero")
					{
						// In hero selection the target deck card, inactive buttons included,
						// pulses and loses its drag-and-drop component, so it can be tapped but
						// not dragged.
						CardButtonNew[] deckCardButtons = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true);
						foreach (CardButtonNew deckCardButton in deckCardButtons)
						{
							if (deckCardButton.Card && deckCardButton.Card.Id == forceUpgradeCard.Id)
							{
								CardButtonDragAndDrop dragAndDrop = deckCardButton.GetComponent<CardButtonDragAndDrop>();
								if (dragAndDrop)
								{
									UnityEngine.Object.Destroy(dragAndDrop);
								}
								AddPulse(deckCardButton.gameObject);
							}
						}
						return UpgradeCard.EMessageState.TapCard;
					}
					if (cardManagementSM.CurrentState == "CardDetails")
					{
						// Once card details open, the deck card's pulse is removed and Invalid
						// clears the message, leaving the upgrade button pulse from
						// CardManagementIntro.
						CardButtonNew[] deckCardButtons = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true);
						foreach (CardButtonNew deckCardButton in deckCardButtons)
						{
							if (deckCardButton.Card && deckCardButton.Card.Id == forceUpgradeCard.Id)
							{
								RemovePulse(deckCardButton.gameObject);
							}
						}
						return UpgradeCard.EMessageState.Invalid;
					}
					if (cardManagementSM.CurrentState == "Upgrade")
					{
						// Until any feeder is used the first feeder button pulses; afterwards its
						// pulse goes and the confirm button pulses instead.
						if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.upgradeUI && Singleton<CardManagement>.Instance.upgradeUI.collection)
						{
							FeederCardButton feederCardButton = null;
							if (feederCardButton == null)
							{
								feederCardButton = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentInChildren<FeederCardButton>();
							}
							if (feederCardButton)
							{
								UIPulse feederPulse = feederCardButton.GetComponent<UIPulse>();
								if (feederPulse == null)
								{
									if (!Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
									{
										feederPulse = feederCardButton.gameObject.AddComponent<UIPulse>();
									}
								}
								else if (Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
								{
									feederPulse.Remove();
								}
							}
							if (Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
							{
								AddPulse(Singleton<CardManagement>.Instance.upgradeUI.confirmButton.gameObject);
							}
							else
							{
								RemovePulse(Singleton<CardManagement>.Instance.upgradeUI.confirmButton.gameObject);
							}
						}
						return UpgradeCard.EMessageState.ChooseFeeders;
					}
				}
			}
			return UpgradeCard.EMessageState.Invalid;
		}

		/// <summary>
		/// Callback for the GetFeeders conversation; deactivates the dungeon completion screen's
		/// state machine.
		/// </summary>
		private void BackToFrontEnd()
		{
			Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
		}

		/// <summary>
		/// Called by name through Invoke in Intro, so renaming it breaks that call; reveals deck
		/// management 0.3 seconds after Intro hid it.
		/// </summary>
		private void ShowDeckManagement()
		{
			Singleton<FrontEnd>.Instance.HideDeckManagement = false;
			CreateNextMessageUI();
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "GetFeeders")
			{
				if (Game.Instance && Game.Instance.completionUI)
				{
					Game.Instance.completionUI.tapToContinue.SetActive(false);
				}
				CreateNextConversation(BackToFrontEnd);
			}
			else if (change.To == "Intro")
			{
				// Intro hides hero and deck management and disables the side buttons, the store
				// and the card management buttons.
				Singleton<FrontEnd>.Instance.HideHeroManagement = true;
				Singleton<FrontEnd>.Instance.HideDeckManagement = true;
				Invoke("ShowDeckManagement", 0.3f);
				DisableButton(Singleton<FrontEnd>.Instance.missionsSideButton);
				DisableButton(Singleton<FrontEnd>.Instance.heroesSideButton);
				Singleton<MapHeaderUI>.Instance.store.DisableButton();
				if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					DisableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
					DisableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
					DisableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
				}
			}
			else if (change.To == "CardManagementIntro")
			{
				EnableButton(Singleton<FrontEnd>.Instance.missionsSideButton);
				EnableButton(Singleton<FrontEnd>.Instance.heroesSideButton);
				// The store is re-enabled only if the ShopUnlocked step is already complete.
				if (SingletonConfig<OnboardingManager>.Instance.HasCompleted("ShopUnlocked"))
				{
					Singleton<MapHeaderUI>.Instance.store.EnableButton();
				}
				CurrentConversation = 1;
				DestroyUIElement();
				CreateNextConversation(delegate
				{
					SM.SendEvent("OK");
				});
				// These locks stay until Outro re-enables them.
				DisableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				Singleton<CardManagement>.Instance.DisableChangingArchetype();
				AddPulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);
				// Moving the target card's parent to first sibling puts its button at the start of
				// the deck list.
				CardButtonNew[] deckCardButtons = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true);
				foreach (CardButtonNew deckCardButton in deckCardButtons)
				{
					if (deckCardButton.Card && deckCardButton.Card.Id == forceUpgradeCard.Id)
					{
						((Component)deckCardButton).transform.parent.SetAsFirstSibling();
					}
				}
			}
			else if (change.To == "CardManagement")
			{
				if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					CardButtonNew[] deckCardButtons = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true);
					foreach (CardButtonNew deckCardButton in deckCardButtons)
					{
						if (deckCardButton.Card && deckCardButton.Card.Id != forceUpgradeCard.Id)
						{
							UnityEngine.UI.Button button = deckCardButton.GetComponent<UnityEngine.UI.Button>();
							if (button)
							{
								button.interactable = false;
							}
						}
					}
				}
				// GetMessageState never returns Intro, so the first Update poll here always sees a
				// change and shows a message.
				CurrentMessageState = UpgradeCard.EMessageState.Intro;
			}
			else if (change.To == "Outro")
			{
				// Completes the step, then undoes the Intro and CardManagementIntro locks and
				// pulses the back button, which Update's Outro branch follows.
				UIVisibilityProxy<Card>.ClearPool();
				DestroyUIElement();
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				RemovePulse(Singleton<CardManagement>.Instance.upgradeUI.confirmButton.gameObject);
				EnableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				AddPulse(Singleton<CardManagement>.Instance.backButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.EnableChangingArchetype();
				if (Singleton<CardManagement>.Instance)
				{
					EnableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
					RemovePulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);
				}
				if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					CardButtonNew[] deckCardButtons = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true);
					foreach (CardButtonNew deckCardButton in deckCardButtons)
					{
						if (deckCardButton.Card)
						{
							if (deckCardButton.Card.Id == forceUpgradeCard.Id)
							{
								UIPulse pulse = deckCardButton.gameObject.GetComponent<UIPulse>();
								if (pulse)
								{
									pulse.Remove();
								}
							}
							else
							{
								UnityEngine.UI.Button button = deckCardButton.GetComponent<UnityEngine.UI.Button>();
								if (button)
								{
									button.interactable = true;
								}
							}
						}
					}
				}
				FeederCardButton[] feederCardButtons = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>(true);
				foreach (FeederCardButton feederCardButton in feederCardButtons)
				{
					UIPulse pulse = feederCardButton.GetComponent<UIPulse>();
					if (pulse != null)
					{
						pulse.Remove();
					}
				}
			}
			else if (change.To == "Finished")
			{
				Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Back");
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}

		/// <summary>
		/// CardUpgrade always needs this step; ForceQuestCollection needs it only once
		/// dungeonToHaveCompleted has the THREE star flag.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (e == "CardUpgrade")
			{
				return true;
			}
			if (e == "ForceQuestCollection")
			{
				DungeonStars dungeonStars = (DungeonStars)SingletonConfig<DungeonManager>.Instance.GetDungeonStars(dungeonToHaveCompleted);
				if ((dungeonStars & DungeonStars.THREE) != DungeonStars.NONE)
				{
					return true;
				}
			}
			return false;
		}
	}
}
