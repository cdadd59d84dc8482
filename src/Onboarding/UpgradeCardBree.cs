/*
 * Runs a second card-upgrade tutorial on the step's state machine SM, forcing card management to a
 * fixed archetype. It guides the player from a deck card to its details, the upgrade button, a
 * feeder card and the confirm button. On CardManagement, OnStateMachineStateChange picks one
 * upgradable deck card, pulses it and disables the rest; Outro and Finished undo those locks.
 * While SM is in CardManagement, Update polls GetMessageState every frame, which reads card
 * management's state, moves pulses and returns the hint to show. The final message's callback
 * sends Finished, which destroys the step.
 */
namespace Onboarding
{
	using System;
	using System.Collections;
	using System.Linq;
	using UnityEngine;
	using UnityEngine.UI;

	public class UpgradeCardBree : OnboardingStep
	{
		/// <summary>
		/// Cast to int as the CreateMessageUI index: TapCard 0, TapUpgrade 1, ChooseFeeders 2.
		/// Outro shows message 4 directly.
		/// </summary>
		private enum EMessageState
		{
			TapCard,

			TapUpgrade,

			ChooseFeeders,

			TapConfirm,

			Invalid
		}

		/// <summary>
		/// Starting at Invalid makes the first shown state count as a change.
		/// </summary>
		private UpgradeCardBree.EMessageState CurrentMessageState = UpgradeCardBree.EMessageState.Invalid;

		public Card forceUpgradeCard;

		public FeederCard feederCardToUse;

		public Archetype archetype;

		/// <summary>
		/// If card management is already open when the step is enabled, OpenCardManagement is sent
		/// to SM at the end of the frame rather than from inside OnEnable.
		/// </summary>
		private void OnEnable()
		{
			if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.IsOpen())
			{
				StartCoroutine(SendCardManagementEventNextFrame());
			}
		}

		private IEnumerator SendCardManagementEventNextFrame()
		{
			yield return new WaitForEndOfFrame();
			SM.SendEvent("OpenCardManagement");
		}

		/// <summary>
		/// Forwards the event only when SM has a transition for it and reports whether it did.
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

		/// <summary>
		/// Only Invalid suppresses the message; any other change replaces the old message.
		/// </summary>
		protected override void Update()
		{
			base.Update();
			if (SM.CurrentState == "CardManagement")
			{
				UpgradeCardBree.EMessageState messageState = GetMessageState();
				if (messageState != CurrentMessageState)
				{
					CurrentMessageState = messageState;
					DestroyUIElement();
					if (CurrentMessageState != UpgradeCardBree.EMessageState.Invalid)
					{
						CreateMessageUI((int)CurrentMessageState);
					}
				}
			}
		}

		private UpgradeCardBree.EMessageState GetMessageState()
		{
			if (Singleton<CardManagement>.Instance)
			{
				StateMachine cardManagementSM = Singleton<CardManagement>.Instance.GetComponent<StateMachine>();
				if (cardManagementSM)
				{
					// The deck screen is left at once by sending Back to card management, with no
					// message shown.
					if (cardManagementSM.CurrentState == "Deck")
					{
						cardManagementSM.SendEvent("Back");
						return UpgradeCardBree.EMessageState.Invalid;
					}
					if (cardManagementSM.CurrentState == "ChooseHero")
					{
						return UpgradeCardBree.EMessageState.TapCard;
					}
					if (cardManagementSM.CurrentState == "CardDetails")
					{
						// After the first frame in card details, pulses are removed from every
						// deck card button, inactive ones included.
						if (Singleton<CardManagement>.Instance.FramesInState > 0)
						{
							CardButtonNew[] deckCardButtons = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true);
							foreach (CardButtonNew cardButtonNew in deckCardButtons)
							{
								UIPulse pulse = cardButtonNew.GetComponent<UIPulse>();
								if (pulse != null)
								{
									pulse.Remove();
								}
							}
						}
						return UpgradeCardBree.EMessageState.TapUpgrade;
					}
					if (cardManagementSM.CurrentState == "Upgrade")
					{
						// On the first frame of Upgrade the previous message is kept and pulse
						// handling skipped.
						if (Singleton<CardManagement>.Instance.FramesInState == 0)
						{
							return CurrentMessageState;
						}
						if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.upgradeUI && Singleton<CardManagement>.Instance.upgradeUI.collection)
						{
							FeederCardButton feederCardButton = null;
							// Prefers the feeder whose card Id matches feederCardToUse, else the
							// first feeder button in the collection.
							if (feederCardToUse != null)
							{
								feederCardButton = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>().ToList().Find((FeederCardButton x) => x.Card.Id == feederCardToUse.Id);
							}
							if (feederCardButton == null)
							{
								feederCardButton = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentInChildren<FeederCardButton>();
							}
							// The chosen feeder pulses and moves to first sibling until any card
							// is used, then loses its pulse; other feeders' pulses are always
							// removed.
							if (feederCardButton)
							{
								UIPulse feederPulse = feederCardButton.GetComponent<UIPulse>();
								if (feederPulse == null)
								{
									if (!Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
									{
										feederPulse = feederCardButton.gameObject.AddComponent<UIPulse>();
										((Component)feederCardButton).transform.parent.SetAsFirstSibling();
									}
								}
								else if (Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
								{
									feederPulse.Remove();
								}
							}
							FeederCardButton[] feederCardButtons = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>(true);
							foreach (FeederCardButton otherFeederButton in feederCardButtons)
							{
								if (!(otherFeederButton == feederCardButton))
								{
									UIPulse otherPulse = otherFeederButton.GetComponent<UIPulse>();
									if (otherPulse != null)
									{
										otherPulse.Remove();
									}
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
						return UpgradeCardBree.EMessageState.ChooseFeeders;
					}
				}
			}
			return UpgradeCardBree.EMessageState.Invalid;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			// Locks the card management buttons, forces the configured archetype and stops it
			// changing.
			if (change.To == "CardManagement")
			{
				DisableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				DisableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
				Singleton<CardManagement>.Instance.SetArchetype(archetype, false);
				Singleton<CardManagement>.Instance.DisableChangingArchetype();
				if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					AddPulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);
					// Picks the deck card in up to three passes over active deck buttons, each run
					// only if the previous found nothing: target Id, then any levelable card of
					// the same element, then the first levelable card. The first two passes keep
					// the last match. With levelable fire cards A then B and a fire target not in
					// the deck, pass two picks B.
					CardButtonNew chosenCardButton = null;
					CardButtonNew[] deckCardButtons = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>();
					CardButtonNew[] candidateButtons = deckCardButtons;
					foreach (CardButtonNew deckCardButton in candidateButtons)
					{
						if (deckCardButton.Card && deckCardButton != null && deckCardButton.Card.CanLevelUp && deckCardButton.Card.Id == forceUpgradeCard.Id)
						{
							chosenCardButton = deckCardButton;
						}
					}
					if (chosenCardButton == null)
					{
						candidateButtons = deckCardButtons;
						foreach (CardButtonNew deckCardButton in candidateButtons)
						{
							if (deckCardButton != null && deckCardButton.Card && deckCardButton.Card.CanLevelUp && deckCardButton.Card.CardElement == forceUpgradeCard.CardElement)
							{
								chosenCardButton = deckCardButton;
							}
						}
					}
					if (chosenCardButton == null)
					{
						candidateButtons = deckCardButtons;
						foreach (CardButtonNew deckCardButton in candidateButtons)
						{
							if (deckCardButton != null && deckCardButton.Card && deckCardButton.Card.CanLevelUp)
							{
								chosenCardButton = deckCardButton;
								break;
							}
						}
					}
					CardButtonNew[] collectionCardButtons = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<CardButtonNew>(true);
					foreach (CardButtonNew collectionCardButton in collectionCardButtons)
					{
						UIPulse pulse = collectionCardButton.GetComponent<UIPulse>();
						if (pulse != null)
						{
							pulse.Remove();
						}
					}
					// The chosen card pulses and moves first; every other active deck button is
					// made non-interactable. If no card can level up, none pulses and all are
					// disabled.
					foreach (CardButtonNew deckCardButton in deckCardButtons)
					{
						if (deckCardButton == chosenCardButton)
						{
							((Component)deckCardButton).gameObject.AddComponent<UIPulse>();
							((Component)deckCardButton).transform.parent.SetAsFirstSibling();
							continue;
						}
						UnityEngine.UI.Button button = deckCardButton.GetComponent<UnityEngine.UI.Button>();
						if (button)
						{
							button.interactable = false;
						}
					}
				}
			}
			// Completes the step before showing message 4, whose callback sends Finished; feeder
			// and collection pulses are destroyed and those cards made interactable.
			if (change.To == "Outro")
			{
				DestroyUIElement();
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				CreateMessageUI(4, delegate
				{
					SM.SendEvent("Finished");
				});
				RemovePulse(Singleton<CardManagement>.Instance.upgradeUI.confirmButton.gameObject);
				FeederCardButton[] feederCardButtons = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>(true);
				foreach (FeederCardButton feederCardButton in feederCardButtons)
				{
					UIPulse pulse = feederCardButton.GetComponent<UIPulse>();
					if (pulse != null)
					{
						UnityEngine.Object.Destroy(pulse);
					}
				}
				CardButtonNew[] collectionCardButtons = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<CardButtonNew>(true);
				foreach (CardButtonNew collectionCardButton in collectionCardButtons)
				{
					UIPulse pulse = collectionCardButton.GetComponent<UIPulse>();
					if (pulse != null)
					{
						UnityEngine.Object.Destroy(pulse);
					}
					UnityEngine.UI.Button button = collectionCardButton.GetComponent<UnityEngine.UI.Button>();
					if (button)
					{
						button.interactable = true;
					}
				}
				// Only active deck buttons are re-enabled here; Finished later covers inactive
				// ones too.
				CardButtonNew[] deckCardButtons = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>();
				foreach (CardButtonNew deckCardButton in deckCardButtons)
				{
					UnityEngine.UI.Button button = deckCardButton.GetComponent<UnityEngine.UI.Button>();
					if (button)
					{
						button.interactable = true;
					}
				}
			}
			if (change.To == "Finished")
			{
				UIVisibilityProxy<Card>.ClearPool();
				DestroyUIElement();
				// Unity delays the actual destruction until after the current update loop, so the
				// restoring code below still runs.
				UnityEngine.Object.Destroy(base.gameObject);
				EnableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				EnableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.EnableChangingArchetype();
				if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.backButton)
				{
					RemovePulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);
					// The back button is also set interactable and its desaturation reset to 0.
					Singleton<CardManagement>.Instance.backButton.interactable = true;
					UIDesaturate backButtonDesaturate = Singleton<CardManagement>.Instance.backButton.GetComponent<UIDesaturate>();
					if (backButtonDesaturate)
					{
						backButtonDesaturate.SetDesaturation(0f);
					}
				}
				if (Singleton<CardManagement>.Instance)
				{
					EnableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
				}
				if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					CardButtonNew[] deckCardButtons = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true);
					foreach (CardButtonNew deckCardButton in deckCardButtons)
					{
						if (deckCardButton.Card)
						{
							UIPulse pulse = deckCardButton.gameObject.GetComponent<UIPulse>();
							if (pulse)
							{
								pulse.Remove();
							}
							UnityEngine.UI.Button button = deckCardButton.GetComponent<UnityEngine.UI.Button>();
							if (button)
							{
								button.interactable = true;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// ShopUnlocked needs this step only while it is not Inactive; CardUpgradeBree always needs
		/// it.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (SM.CurrentState != "Inactive" && e == "ShopUnlocked")
			{
				return true;
			}
			if (e == "CardUpgradeBree")
			{
				return true;
			}
			return false;
		}
	}
}
