/*
 * Walks the player through one scripted card swap on the card management screen, driven by its
 * state machine. Entering CardManagement locks navigation and highlights the target hero. Deck
 * leaves only the swapIn collection cards and swapOut deck cards pickable, falling back to the
 * first card of each list. EditedDeck removes those restrictions, pulses Done, completes the step
 * and grants RewardFeeder. Finished restores the remaining deck-screen controls and destroys the
 * step. Update separately completes and destroys the step once the player has completed every
 * follow-on step.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;


namespace Onboarding
{
	public class EquipCardsBree : OnboardingStep
	{
		/// <summary>
		/// Collection cards to highlight in Deck. Buttons are matched to these by card Id, so every
		/// button whose card shares an Id with an entry is highlighted.
		/// </summary>
		[HideInInspector]
		public List<Card> swapIn;
		/// <summary>
		/// Deck cards marking the slots to replace in Deck, matched by card Id in the same way as
		/// swapIn.
		/// </summary>
		[HideInInspector]
		public List<Card> swapOut;
		[HideInInspector]
		public Quest equipCardsQuest;
		/// <summary>
		/// The hero highlighted in CardManagement. Hero entries are compared to it by archetype Id,
		/// and every other entry is greyed out and disabled.
		/// </summary>
		[HideInInspector]
		public Archetype archetype;
		/// <summary>
		/// Given to the player when the state machine reaches EditedDeck.
		/// </summary>
		[HideInInspector]
		public FeederCard RewardFeeder;

		/// <summary>
		/// Forwards the event only when the state machine reports a transition for it, and returns
		/// whether it was forwarded.
		/// </summary>
		public override bool SendEvent(string e)
		{
			if (SM.HasTransition (e))
			{
				SM.SendEvent (e);
				return true;
			}
			return false;
		}

		protected override void Update()
		{
			base.Update ();

			// All-or-nothing check. With an empty FollowOnSteps list, complete stays true and the
			// step finishes on its first Update.
			bool complete = true;
			for (int i = 0; i < FollowOnSteps.Count; ++i)
			{
				if (!Singleton<Session>.Instance.Player.HasCompletedOnboardingStep (FollowOnSteps [i]))
				{
					complete = false;
				}
			}

			if (complete)
			{
				SingletonConfig<OnboardingManager>.Instance.CompleteStep (this);
				// Unity defers Destroy to the end of the frame, so CompleteStep above still runs
				// against a live object.
				Destroy (gameObject);
			}
		}

		/// <summary>
		/// Returns true for InteractWithMap and ShopUnlocked in any state except Inactive, and for
		/// ForceQuestCollection in any state except Finished. For example, in Inactive,
		/// ShopUnlocked gives false but ForceQuestCollection gives true.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (SM.CurrentState != "Inactive")
			{
				if (e == "InteractWithMap")
					return true;
				
				if (e == "ShopUnlocked")
					return true;	
			}

			if (e == "ForceQuestCollection" && SM.CurrentState != "Finished")
			{
				return true;
			}

			return false;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "CardManagement")
			{
				// Closes every way off this screen except edit deck. Back, store, hero abilities
				// and collection go through DisableButton, while deck management and upgrade only
				// have Button interactivity turned off.
				DisableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<Button>().interactable = false;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<Button>().interactable = false;
				DisableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);

				// Selects the scripted archetype before the hero entries are styled below.
				Singleton<CardManagement>.Instance.SetArchetype(archetype, false);

				AddPulse(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
				foreach (Transform trans in Singleton<CardManagement>.Instance.heroes)
				{
					HeroCollectionItem heroCollectionItem = trans.GetComponentInChildren<HeroCollectionItem>();
					// Hero entries with no HeroCollectionItem also take the else branch and are
					// greyed out and disabled.
					if (heroCollectionItem && heroCollectionItem.Archetype.Id == archetype.Id)
					{
						trans.gameObject.AddComponent<UIPulse>();
					}
					else
					{
						// Reuses an existing UIDesaturate rather than adding a second one.
						// EditedDeck later resets it and removes it.
						UIDesaturate desaturate = trans.gameObject.GetComponent<UIDesaturate>();
						if (desaturate == null)
						{
							desaturate = trans.gameObject.AddComponent<UIDesaturate>();
						}
						desaturate.SetDesaturation(1.0f);
						DisableButton(trans.gameObject);
					}

				}
				// Deck cards cannot be used in this state, so edit deck is the only live action.
				foreach (CardButtonNew cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>())
				{
					DisableButton(cardButton.gameObject);
				}

				CreateNextMessageUI();
			}
			else if (change.To == "Deck")
			{
				// The edit-deck highlight is removed now that the deck screen is open.
				UIPulse pulse = Singleton<CardManagement>.Instance.editDeckButton.gameObject.GetComponent<UIPulse>();
				if (pulse != null)
				{
					Destroy(pulse);
				}
				DisableButton(Singleton<CardManagement>.Instance.doneButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.sortButton.gameObject);

				// Keeps the player on the archetype chosen in CardManagement while swapping.
				Singleton<CardManagement>.Instance.DisableChangingArchetype();

				bool addedPulseToCorrectCard = false;
				// Passing true includes inactive children, so hidden collection entries are also
				// locked or highlighted.
				foreach (CardButtonNew cardButton in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButtonNew>(true))
				{
					// Find returns null when no swapIn card shares this button's Id. Such buttons
					// are disabled and lose drag-and-drop, while matching buttons keep
					// drag-and-drop untouched.
					if (swapIn.Find(x => x.Id == cardButton.Card.Id) != null)
					{
						cardButton.gameObject.AddComponent<UIPulse>();
						addedPulseToCorrectCard = true;
						EnableButton(cardButton.gameObject);
					}
					else
					{
						DisableButton(cardButton.gameObject);
						CardButtonDragAndDrop dragAndDrop = cardButton.GetComponent<CardButtonDragAndDrop>();
						if (dragAndDrop != null)
						{
							dragAndDrop.enabled = false;
						}					
					}

					// Turns off the Button component on every card, highlighted or not, so plain
					// clicks do nothing here.
					cardButton.GetComponent<Button>().enabled = false;
				}

				if (!addedPulseToCorrectCard)
				{
					/*
					 * failed to pulse the correct card to swap in,
					 * so highlight the first card in the collection instead
					*/

					foreach (CardButtonNew cardButton in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButtonNew>(true))
					{
						// The fallback takes the first card in hierarchy order, inactive ones
						// included, and turns its drag-and-drop back on after the loop above
						// switched it off.
						cardButton.gameObject.AddComponent<UIPulse>();

						EnableButton(cardButton.gameObject);

						CardButtonDragAndDrop dragAndDrop = cardButton.GetComponent<CardButtonDragAndDrop>();
						if (dragAndDrop != null)
						{
							dragAndDrop.enabled = true;
						}

						break;
					}
				}

				bool addedPulseToCorrectSlot = false;
				// Starts at -2 so the first matched slot's parent moves to sibling index 0, the
				// next to 2, then 4. Matched slots are pulled to the front of the deck list at
				// every other position.
				int curSibInd = -2;
				foreach (CardButtonNew cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true))
				{
					if (swapOut.Find(x => x.Id == cardButton.Card.Id) != null)
					{
						cardButton.gameObject.AddComponent<UIPulse>();
						cardButton.transform.parent.SetSiblingIndex(curSibInd += 2);
						addedPulseToCorrectSlot = true;
						EnableButton(cardButton.gameObject);
					}
					else
					{
						DisableButton(cardButton.gameObject);
						CardButtonDragAndDrop dragAndDrop = cardButton.GetComponent<CardButtonDragAndDrop>();
						if (dragAndDrop != null)
						{
							dragAndDrop.enabled = false;
						}				
					}

					cardButton.GetComponent<Button>().enabled = false;
				}
				// Reset so the fallback below also moves its slot to sibling index 0.
				curSibInd = -2;

				if (!addedPulseToCorrectSlot)
				{
					/*
					 * failed to pulse the correct slot to swap out,
					 * so highlight the first slot in the deck instead
					*/

					foreach (CardButtonNew cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true))
					{
						cardButton.gameObject.AddComponent<UIPulse>();
						cardButton.transform.parent.SetSiblingIndex(curSibInd += 2);

						EnableButton(cardButton.gameObject);

						CardButtonDragAndDrop dragAndDrop = cardButton.GetComponent<CardButtonDragAndDrop>();
						if (dragAndDrop != null)
						{
							dragAndDrop.enabled = true;
						}

						break;
					}
				}

				CreateNextMessageUI();
			}
			else if (change.To == "EditedDeck")
			{
				// Once the swap is made, the card and hero locks, pulses and desaturation added
				// above are undone; sort, deck management and upgrade come back in Finished.
				DestroyUIElement();

				// The same restore runs on both lists, inactive entries included. Drag-and-drop is
				// turned on even for cards that never had it disabled.
				foreach (CardButtonNew cardButton in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButtonNew>(true))
				{
					CardButtonDragAndDrop dragAndDrop = cardButton.GetComponent<CardButtonDragAndDrop>();
					if (dragAndDrop != null)
					{
						dragAndDrop.enabled = true;
					}

					UIPulse pulse = cardButton.gameObject.GetComponent<UIPulse>();
					if (pulse != null)
					{
						Destroy(pulse);
					}

					cardButton.GetComponent<Button>().enabled = true;
					EnableButton(cardButton.gameObject);
				}

				foreach (CardButtonNew cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButtonNew>(true))
				{
					CardButtonDragAndDrop dragAndDrop = cardButton.GetComponent<CardButtonDragAndDrop>();
					if (dragAndDrop != null)
					{
						dragAndDrop.enabled = true;
					}

					UIPulse pulse = cardButton.gameObject.GetComponent<UIPulse>();
					if (pulse != null)
					{
						Destroy(pulse);
					}

					cardButton.GetComponent<Button>().enabled = true;
					EnableButton(cardButton.gameObject);
				}

				// Undoes the hero styling from CardManagement. Desaturation is set back to 0
				// before the component added there is removed.
				foreach (Transform trans in Singleton<CardManagement>.Instance.heroes)
				{
					UIPulse pulse = trans.gameObject.GetComponent<UIPulse>();
					if (pulse != null)
					{
						Destroy(pulse);
					}
					EnableButton(trans.gameObject);

					UIDesaturate desaturate = trans.gameObject.GetComponent<UIDesaturate>();
					if (desaturate)
					{
						desaturate.SetDesaturation(0);
						Destroy(desaturate);
					}
				}

				// Done becomes the one highlighted action. Its pulse is removed in Finished.
				EnableButton(Singleton<CardManagement>.Instance.doneButton.gameObject);
				AddPulse(Singleton<CardManagement>.Instance.doneButton.gameObject);
				DestroyUIElement();
				// The step is reported complete here, before Finished, and the feeder reward
				// follows right after.
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				Singleton<Session>.Instance.Player.AddFeederCard(RewardFeeder, true);
			}
			else if (change.To == "Finished")
			{
				// Restores sort, deck management and upgrade, which EditedDeck left locked.
				EnableButton(Singleton<CardManagement>.Instance.sortButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<Button>().interactable = true;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<Button>().interactable = true;

				RemovePulse(Singleton<CardManagement>.Instance.doneButton.gameObject);

				Destroy(gameObject);
			}
		}


	}
}
