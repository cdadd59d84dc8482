/*
 * Guides the player through swapping cards in their deck. While the step is Inactive, Update waits
 * for an inactive quest UI, completed CardUpgrade and ShopUnlocked steps, and an active
 * equip-cards quest, then starts the step. Each later state locks or unlocks front-end and
 * CardManagement controls and pulses the things to use: first the edit-deck button and heroes,
 * then collection cards in swapIn and deck cards in swapOut. EditedDeck removes pulses and
 * dragging from the swapped cards and jumps to Outro, which completes the step. Finished restores
 * the locked controls and sends CardManagement "Back" twice.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding {
	public class EquipCards : OnboardingStep {

		/// <summary>
		/// Matched by Id against the Card on each CardButtonNew, not by reference.
		/// </summary>
		public List<Card> swapIn;
		public List<Card> swapOut;
		
		public Quest equipCardsQuest;
		
		public override bool SendEvent(string e) {
			if (SM.HasTransition(e)) {
				SM.SendEvent(e);
				return true;
			}
			
			return false;
		}
		
		protected override void Update() {
			base.Update();
			
			if (SM.CurrentState == "Inactive")
			{
				if (QuestUI.Instance)
				{
					if (QuestUI.Instance.GetComponent<StateMachine>().CurrentState == "Inactive")
					{
						// Polled every frame while Inactive. Once the event moves the machine out
						// of Inactive, this check stops sending it.
						if (SingletonConfig<OnboardingManager>.Instance.HasCompleted("CardUpgrade") && SingletonConfig<OnboardingManager>.Instance.HasCompleted("ShopUnlocked"))
						{								
							var quest = SingletonConfig<QuestManager>.Instance.ActiveQuests.Find(x => x.Id == equipCardsQuest.Id);
							if (quest)
							{
								SM.SendEvent("ObjectiveOpenCardManagement");
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// InteractWithMap and ShopUnlocked are held in any state but Inactive;
		/// ForceQuestCollection is held until Finished.
		/// </summary>
		public override bool NeedsToComplete(string e) {

			if (SM.CurrentState != "Inactive")
			{
				if (e == "InteractWithMap")
					return true;
				
				if (e == "ShopUnlocked")
					return true;
			}
					
			if (e == "ForceQuestCollection" && SM.CurrentState != "Finished")
				return true;
				
			return false;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change) {
			base.OnStateMachineStateChange(change);

			if (change.To == "Intro") {
				CreateNextMessageUI();
				// These side buttons and the store stay locked until CardManagement is entered.
				DisableButton(FrontEnd.Instance.mailBoxSideButton);
				DisableButton(FrontEnd.Instance.missionsSideButton);
				DisableButton(FrontEnd.Instance.heroesSideButton);
				GameObjectExtensions.DisableButton(MapHeaderUI.Instance.store);
			} else if (change.To == "CardManagement") {
				EnableButton(FrontEnd.Instance.mailBoxSideButton);
				EnableButton(FrontEnd.Instance.missionsSideButton);
				EnableButton(FrontEnd.Instance.heroesSideButton);
				GameObjectExtensions.EnableButton(MapHeaderUI.Instance.store);

				DisableButton (CardManagement.Instance.backButton.gameObject);
				DisableButton (CardManagement.Instance.storeButton.gameObject);

				// These two are locked with interactable rather than DisableButton, and Finished
				// sets them back to true.
				CardManagement.Instance.deckManagementUI.GetComponent<Button>().interactable = false;
				CardManagement.Instance.upgradeUI.GetComponent<Button>().interactable = false;
				/* locking things necessary to edit your deck seems same as back, store, deck management, upgrade, hero abilities and collection */
				DisableButton(CardManagement.Instance.heroAbilitiesButton.gameObject);
				DisableButton(CardManagement.Instance.collectionButton.gameObject);

				CardManagement.Instance.editDeckButton.gameObject.AddComponent<UIPulse>();
				foreach(Transform hero in CardManagement.Instance.heroes) {
					hero.gameObject.AddComponent<UIPulse>();
				}

				CardButtonNew[] cbns = CardManagement.Instance.deckList.GetComponentsInChildren<CardButtonNew>();
				foreach(CardButtonNew cbn in cbns) {
					// Only the Button component is disabled, so deck cards cannot be tapped on
					// this screen.
					cbn.GetComponent<Button>().enabled = false;
				}
				
				CreateNextMessageUI();
			} else if (change.To == "Deck") {
				DisableButton (CardManagement.Instance.doneButton.gameObject);
				DisableButton (CardManagement.Instance.sortButton.gameObject);
				CardManagement.Instance.DisableChangingArchetype();
				
				//Pulse top cards we want to pick
				bool foundA = false;
				CardButtonNew[] cbns = CardManagement.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButtonNew>();
				foreach(CardButtonNew cbn in cbns) {
					// Find returns a Card or null, tested through Unity's object truth check.
					// Matching cards pulse, and the rest lose both tapping and dragging.
					if (swapIn.Find(x => x.Id == cbn.Card.Id)) {
						cbn.gameObject.AddComponent<UIPulse>();
						foundA = true;
					} else {
						DisableButton(cbn.gameObject);
						CardButtonDragAndDrop cbdd = cbn.GetComponent<CardButtonDragAndDrop>();
						if (cbdd != null)
							cbdd.enabled = false;
					}
					// disable the button but keep drag and drop so you can optionally do it that way
					cbn.GetComponent<Button>().enabled = false;
				}
				// If no swapIn card is in the collection, the first collection card is pulsed and
				// enabled instead so the step can still proceed.
				if (!foundA) {
					//just pulse one
					cbns = CardManagement.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButtonNew>();
					foreach(CardButtonNew cbn in cbns) {
						cbn.gameObject.AddComponent<UIPulse>();
						EnableButton(cbn.gameObject);
						CardButtonDragAndDrop cbdd = cbn.GetComponent<CardButtonDragAndDrop>();
						if (cbdd != null)
							cbdd.enabled = true;
						break;
					}
				}
				//Pulse bottom cards we want to swap out
				bool foundD = false;
				// Starts at -2 so that the first match gets sibling index 0. Three matches land at
				// 0, 2 and 4, pulling the swap-out cards to the front of the list.
				int counter = -2;
				cbns = CardManagement.Instance.deckList.GetComponentsInChildren<CardButtonNew>();
				foreach(CardButtonNew cbn in cbns) {
					if (swapOut.Find(x => x.Id == cbn.Card.Id)) {
						cbn.gameObject.AddComponent<UIPulse>();
						cbn.transform.parent.SetSiblingIndex(counter = counter + 2);
						foundD = true;
					} else {
						DisableButton(cbn.gameObject);
						CardButtonDragAndDrop cbdd = cbn.GetComponent<CardButtonDragAndDrop>();
						if (cbdd != null)
							cbdd.enabled = false;
					}
					cbn.GetComponent<Button>().enabled = false;
				}
				// Reset so that the single fallback card below goes to index 0.
				counter = -2;
				if (!foundD) {
					//just pulse one
					cbns = CardManagement.Instance.deckList.GetComponentsInChildren<CardButtonNew>();
					foreach(CardButtonNew cbn in cbns) {
						cbn.gameObject.AddComponent<UIPulse>();
						cbn.transform.parent.SetSiblingIndex(counter = counter + 2);
						EnableButton(cbn.gameObject);
						CardButtonDragAndDrop cbdd = cbn.GetComponent<CardButtonDragAndDrop>();
						if (cbdd != null)
							cbdd.enabled = true;
						break;
					}
				}
				CreateNextMessageUI();
			} else if (change.To == "EditedDeck") {
				
				// After a swap, swapOut cards now sit in the collection and swapIn cards sit in
				// the deck. Both lose dragging and their pulse.
				CardButtonNew[] cbns = CardManagement.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButtonNew>();
				foreach(CardButtonNew cbn in cbns) {
					if (swapOut.Find(x => x.Id == cbn.Card.Id)) {
						var cbdd = cbn.GetComponent<CardButtonDragAndDrop>();
						if (cbdd != null)
							cbdd.enabled = false;
						var p = cbn.gameObject.GetComponent<UIPulse>();
						if (p != null)
							Destroy(p);
					}
				}
				cbns = CardManagement.Instance.deckList.GetComponentsInChildren<CardButtonNew>();
				foreach(CardButtonNew cbn in cbns) {
					if (swapIn.Find(x => x.Id == cbn.Card.Id)) {
						var cbdd = cbn.GetComponent<CardButtonDragAndDrop>();
						if (cbdd != null)
							cbdd.enabled = false;
						var p = cbn.gameObject.GetComponent<UIPulse>();
						if (p != null)
							Destroy(p);
					}
				}
				// Sent from inside this handler, so Outro follows immediately.
				SM.SendEvent("Outro");
			} else if (change.To == "Outro") {
				UIVisibilityProxy<Card>.ClearPool();
				DestroyUIElement();
				// The step is recorded complete before the message; Finished is sent by the
				// message's callback.
				OnboardingManager.Instance.CompleteStep(this);
				CreateNextMessageUI(() => {
					SM.SendEvent("Finished");
				});
				
				CardButtonNew[] cbns = CardManagement.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButtonNew>();
				foreach(CardButtonNew cbn in cbns) {
					var p = cbn.gameObject.GetComponent<UIPulse>();
					if (p != null)
						Destroy(p);
					// re-enable the button and the drag and drop
					EnableButton(cbn.gameObject);
				}
				cbns = CardManagement.Instance.deckList.GetComponentsInChildren<CardButtonNew>();
				foreach(CardButtonNew cbn in cbns) {
					var p = cbn.gameObject.GetComponent<UIPulse>();
					if (p != null)
						Destroy(p);
					// re-enable the button and the drag and drop
					EnableButton(cbn.gameObject);
				}
			} else if (change.To == "Finished") {
				
			DestroyUIElement();
			// Unity defers Destroy to the end of the frame, so the restore code below still runs.
			Destroy(gameObject);
			// re-enable the almost  everything we removed at the beggining.
			
			EnableButton(CardManagement.Instance.heroAbilitiesButton.gameObject);
			EnableButton(CardManagement.Instance.collectionButton.gameObject);
			
			EnableButton(CardManagement.Instance.backButton.gameObject);
			EnableButton(CardManagement.Instance.storeButton.gameObject);
			
			CardManagement.Instance.deckManagementUI.GetComponent<Button>().interactable = true;
			CardManagement.Instance.upgradeUI.GetComponent<Button>().interactable = true;
			
			EnableButton (CardManagement.Instance.doneButton.gameObject);
			EnableButton (CardManagement.Instance.sortButton.gameObject);
			CardManagement.Instance.EnableChangingArchetype();

			UIPulse p1 = CardManagement.Instance.editDeckButton.GetComponent<UIPulse>();
			if (p1 != null) p1.Remove();
			foreach(Transform hero in CardManagement.Instance.heroes) {
				foreach(UIPulse heroPulse in hero.GetComponents<UIPulse>()) {
					heroPulse.Remove();
				}
			}
			// Sent twice so that CardManagement's state machine steps back twice.
			CardManagement.Instance.GetComponent<StateMachine>().SendEvent("Back");
			CardManagement.Instance.GetComponent<StateMachine>().SendEvent("Back");
			
			if (QuestUI.Instance)
			{
				// When the quest UI calls for forced collection, it is activated after leaving
				// card management.
				if (QuestUI.Instance.ShouldForceCollection())
				{
					QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");
				}
			}
			
			}
		}
	}
}
