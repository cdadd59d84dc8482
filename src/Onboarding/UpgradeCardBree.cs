namespace Onboarding
{
	using System;
	using System.Collections;
	using System.Linq;
	using UnityEngine;
	using UnityEngine.UI;

	/// <summary>
	/// Variant that upgrades any card of the given archetype. If the exact card cannot level up, it
	/// picks a fallback card.
	/// </summary>
	public class UpgradeCardBree : OnboardingStep
	{
		private enum EMessageState
		{
			TapCard,

			TapUpgrade,

			ChooseFeeders,

			TapConfirm,

			Invalid
		}

		/// <summary>
		/// Starts as Invalid so the first valid state shows its message.
		/// </summary>
		private UpgradeCardBree.EMessageState CurrentMessageState = UpgradeCardBree.EMessageState.Invalid;

		public Card forceUpgradeCard;

		public FeederCard feederCardToUse;

		public Archetype archetype;

		private void OnEnable()
		{
			// If CardManagement is already open when this step is enabled, its open event will not
			// arrive again. The event is therefore sent at end of frame.
			if ((bool)Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.IsOpen())
			{
				StartCoroutine(SendCardManagementEventNextFrame());
			}
		}

		private IEnumerator SendCardManagementEventNextFrame()
		{
			yield return new WaitForEndOfFrame();
			SM.SendEvent("OpenCardManagement");
		}

		public override bool SendEvent(string e)
		{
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
			if ((bool)Singleton<CardManagement>.Instance)
			{
				StateMachine component = Singleton<CardManagement>.Instance.GetComponent<StateMachine>();
				if ((bool)component)
				{
					// The Deck screen is not part of this step, so the player is pushed back out
					// of it at once.
					if (component.CurrentState == "Deck")
					{
						component.SendEvent("Back");
						return UpgradeCardBree.EMessageState.Invalid;
					}
					if (component.CurrentState == "ChooseHero")
					{
						return UpgradeCardBree.EMessageState.TapCard;
					}
					if (component.CurrentState == "CardDetails")
					{
						// Pulses are cleared only after the first frame in CardDetails, which
						// gives the screen a frame to settle.
						if (Singleton<CardManagement>.Instance.FramesInState > 0)
						{
							CardButtonNew[] componentsInChildren = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true);
							CardButtonNew[] array = componentsInChildren;
							foreach (CardButtonNew cardButtonNew in array)
							{
								UIPulse component2 = cardButtonNew.GetComponent<UIPulse>();
								if (component2 != null)
								{
									component2.Remove();
								}
							}
						}
						return UpgradeCardBree.EMessageState.TapUpgrade;
					}
					if (component.CurrentState == "Upgrade")
					{
						// On the first frame in Upgrade the previous hint is kept, so the message
						// does not flicker before the collection exists.
						if (Singleton<CardManagement>.Instance.FramesInState == 0)
						{
							return CurrentMessageState;
						}
						if ((bool)Singleton<CardManagement>.Instance && (bool)Singleton<CardManagement>.Instance.upgradeUI && (bool)Singleton<CardManagement>.Instance.upgradeUI.collection)
						{
							FeederCardButton feederCardButton = null;
							if (feederCardToUse != null)
							{
								// Prefers the configured feeder card and falls back to the first
								// feeder in the collection.
								feederCardButton = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>().ToList().Find((FeederCardButton x) => x.Card.Id == feederCardToUse.Id);
							}
							if (feederCardButton == null)
							{
								feederCardButton = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentInChildren<FeederCardButton>();
							}
							if ((bool)feederCardButton)
							{
								UIPulse uIPulse = feederCardButton.GetComponent<UIPulse>();
								if (uIPulse == null)
								{
									if (!Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
									{
										uIPulse = feederCardButton.gameObject.AddComponent<UIPulse>();
										((Component)feederCardButton).transform.parent.SetAsFirstSibling();
									}
								}
								else if (Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
								{
									uIPulse.Remove();
								}
							}
							FeederCardButton[] componentsInChildren2 = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>(true);
							FeederCardButton[] array2 = componentsInChildren2;
							foreach (FeederCardButton feederCardButton2 in array2)
							{
								// Only the chosen feeder may pulse, so every other feeder's pulse
								// is cleared.
								if (!(feederCardButton2 == feederCardButton))
								{
									UIPulse component3 = feederCardButton2.GetComponent<UIPulse>();
									if (component3 != null)
									{
										component3.Remove();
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
			if (change.To == "CardManagement")
			{
				DisableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				DisableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
				// Forces the archetype before locking it, so the deck list shows that archetype's
				// cards.
				Singleton<CardManagement>.Instance.SetArchetype(archetype, false);
				Singleton<CardManagement>.Instance.DisableChangingArchetype();
				if ((bool)Singleton<CardManagement>.Instance && (bool)Singleton<CardManagement>.Instance.deckList)
				{
					AddPulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);
					CardButtonNew cardButtonNew = null;
					CardButtonNew[] componentsInChildren = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>();
					CardButtonNew[] array = componentsInChildren;
					foreach (CardButtonNew cardButtonNew2 in array)
					{
						// Fallback order: exact card that can level up, then the last levelable
						// card of the same element, then the first levelable card. If none is
						// found, no card pulses and every card is disabled.
						if ((bool)cardButtonNew2.Card && cardButtonNew2 != null && cardButtonNew2.Card.CanLevelUp && cardButtonNew2.Card.Id == forceUpgradeCard.Id)
						{
							cardButtonNew = cardButtonNew2;
						}
					}
					if (cardButtonNew == null)
					{
						array = componentsInChildren;
						foreach (CardButtonNew cardButtonNew3 in array)
						{
							if (cardButtonNew3 != null && (bool)cardButtonNew3.Card && cardButtonNew3.Card.CanLevelUp && cardButtonNew3.Card.CardElement == forceUpgradeCard.CardElement)
							{
								cardButtonNew = cardButtonNew3;
							}
						}
					}
					if (cardButtonNew == null)
					{
						array = componentsInChildren;
						foreach (CardButtonNew cardButtonNew4 in array)
						{
							if (cardButtonNew4 != null && (bool)cardButtonNew4.Card && cardButtonNew4.Card.CanLevelUp)
							{
								cardButtonNew = cardButtonNew4;
								break;
							}
						}
					}
					// Stale pulses in the upgrade collection are cleared so only the chosen card
					// pulses.
					CardButtonNew[] componentsInChildren2 = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<CardButtonNew>(true);
					foreach (CardButtonNew collectionCardButton in componentsInChildren2)
					{
						UIPulse component = collectionCardButton.GetComponent<UIPulse>();
						if (component != null)
						{
							component.Remove();
						}
					}
					CardButtonNew[] array2 = componentsInChildren;
					foreach (CardButtonNew cardButtonNew5 in array2)
					{
						if (cardButtonNew5 == cardButtonNew)
						{
							((Component)cardButtonNew5).gameObject.AddComponent<UIPulse>();
							((Component)cardButtonNew5).transform.parent.SetAsFirstSibling();
							continue;
						}
						UnityEngine.UI.Button component2 = cardButtonNew5.GetComponent<UnityEngine.UI.Button>();
						if ((bool)component2)
						{
							component2.interactable = false;
						}
					}
				}
			}
			if (change.To == "Outro")
			{
				DestroyUIElement();
				// Completion is recorded before the closing message. The Finished event comes from
				// that message's callback.
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				// Index 4 matches the slot after TapConfirm in this step's message list.
				CreateMessageUI(4, delegate
				{
					SM.SendEvent("Finished");
				});
				RemovePulse(Singleton<CardManagement>.Instance.upgradeUI.confirmButton.gameObject);
				FeederCardButton[] componentsInChildren3 = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>(true);
				foreach (FeederCardButton feederCardButton2 in componentsInChildren3)
				{
					UIPulse component = feederCardButton2.GetComponent<UIPulse>();
					if (component != null)
					{
						UnityEngine.Object.Destroy(component);
					}
				}
				CardButtonNew[] componentsInChildren4 = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<CardButtonNew>(true);
				foreach (CardButtonNew cardButtonNew6 in componentsInChildren4)
				{
					UIPulse component = cardButtonNew6.GetComponent<UIPulse>();
					if (component != null)
					{
						UnityEngine.Object.Destroy(component);
					}
					UnityEngine.UI.Button component2 = cardButtonNew6.GetComponent<UnityEngine.UI.Button>();
					if ((bool)component2)
					{
						component2.interactable = true;
					}
				}
				CardButtonNew[] componentsInChildren5 = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>();
				foreach (CardButtonNew cardButtonNew7 in componentsInChildren5)
				{
					UnityEngine.UI.Button component3 = cardButtonNew7.GetComponent<UnityEngine.UI.Button>();
					if ((bool)component3)
					{
						component3.interactable = true;
					}
				}
			}
			if (change.To == "Finished")
			{
				UIVisibilityProxy<Card>.ClearPool();
				DestroyUIElement();
				// Destroy is deferred to end of frame, so the restore calls below still run on
				// this object.
				UnityEngine.Object.Destroy(base.gameObject);
				EnableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				EnableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.EnableChangingArchetype();
				if ((bool)Singleton<CardManagement>.Instance && (bool)Singleton<CardManagement>.Instance.backButton)
				{
					RemovePulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);
					// The back button is set interactable and undesaturated directly, in addition
					// to EnableButton.
					Singleton<CardManagement>.Instance.backButton.interactable = true;
					UIDesaturate component4 = Singleton<CardManagement>.Instance.backButton.GetComponent<UIDesaturate>();
					if ((bool)component4)
					{
						component4.SetDesaturation(0f);
					}
				}
				if ((bool)Singleton<CardManagement>.Instance)
				{
					EnableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
				}
				if ((bool)Singleton<CardManagement>.Instance && (bool)Singleton<CardManagement>.Instance.deckList)
				{
					CardButtonNew[] componentsInChildren6 = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true);
					foreach (CardButtonNew cardButtonNew8 in componentsInChildren6)
					{
						if ((bool)cardButtonNew8.Card)
						{
							UIPulse component5 = cardButtonNew8.gameObject.GetComponent<UIPulse>();
							if ((bool)component5)
							{
								component5.Remove();
							}
							UnityEngine.UI.Button component6 = cardButtonNew8.GetComponent<UnityEngine.UI.Button>();
							if ((bool)component6)
							{
								component6.interactable = true;
							}
						}
					}
				}
			}
		}

		public override bool NeedsToComplete(string e)
		{
			// ShopUnlocked forces completion only when the step has already started.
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
