/*
 * Walks the player through swapping one deck card for another on the hero management screen,
 * driven by the inherited state machine SM. Update sends Activate once a FrontEnd exists and no
 * ShopUI is open. While in OpenCardManagement, Update finds the deck slot holding cardToReplace
 * and the collection button holding cardToEquip. It then strips collection click handlers,
 * disables dragging on the other cards and draws a drag indicator between the two.
 * OnStateMachineStateChange locks unrelated buttons as each state is entered, reports completion
 * on CloseHeroManagement and destroys the step on Finished.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class BHH_EquipCard : OnboardingStep
	{
		/// <summary>
		/// Card the player is led to drag from the collection; matched by Id against CardButtonNew
		/// entries in Update and used to choose the collection page on entering OpenCardManagement.
		/// </summary>
		[Inspect]
		[SerializeField, JsonProperty]
		RuntimeCardReference cardToEquip;

		/// <summary>
		/// Card already in the deck that the drag targets; the RectTransform of its deck slot
		/// becomes the indicator's destination.
		/// </summary>
		[Inspect]
		[SerializeField, JsonProperty]
		RuntimeCardReference cardToReplace;


		/// <summary>
		/// Compares Ids only, so any card instance sharing cardToReplace's Id counts as a match.
		/// </summary>
		public bool IsCardToReplace(Card c)
		{
			return c.Id == cardToReplace.Id;
		}

		/// <summary>
		/// Forwards the event only when SM reports a transition for it; the return value tells the
		/// caller whether the event was taken.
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

		protected override void Update()
		{
			base.Update();
			// Checked every frame; while Inactive, Activate is sent only once a FrontEnd singleton
			// exists and no ShopUI instance does.
			if (Singleton<FrontEnd>.Instance && SM.CurrentState == "Inactive" && Singleton<ShopUI>.Instance == null)
			{
				SM.SendEvent("Activate");
			}
			// The DragIndicator null check keeps this setup from repeating once an indicator
			// exists; it runs again only if the indicator is gone.
			if (SM.CurrentState == "OpenCardManagement" && DragIndicator == null)
			{
				RectTransform dstTransform = null;
				// Every deck slot is scanned; if several hold the replaced card's Id, the last one
				// found becomes the destination.
				foreach (Transform child in Singleton<HeroManagementUI>.Instance.deckManagement.cardsInDeckLayout.transform)
				{
					CardButtonSmall cb = child.GetComponentInChildren<CardButtonSmall>();
					if (cb.Card && cb.Card.Id == cardToReplace.Id)
					{
						dstTransform = cb.transform as RectTransform;
					}
				}
				// When no deck slot matches, nothing is set up this frame and the search repeats
				// on the next Update.
				if (dstTransform)
				{
					CardButtonNew[] cbns = Singleton<HeroManagementUI>.Instance.deckManagement.cardCollectionLayout.GetComponentsInChildren<CardButtonNew>();
					for (int i = 0; i < cbns.Length; i++)
					{
						Button btn = cbns[i].gameObject.GetComponent<Button>();
						if (btn)
						{
							// Listeners are cleared on every collection button, so a tap on any
							// collection card triggers no handler and only dragging remains.
							btn.onClick.RemoveAllListeners();
						}
						// Only the button showing cardToEquip keeps its CardButtonNewDrag enabled
						// and gets the indicator and message 1; every other button has dragging
						// switched off.
						if (cbns[i].Card && cbns[i].Card.Id == cardToEquip.Id)
						{
							CreateDragIndicator(cbns[i].transform as RectTransform, dstTransform);
							CreateMessageUI(1);
						}
						else
						{
							CardButtonNewDrag cbnd = cbns[i].gameObject.GetComponent<CardButtonNewDrag>();
							if (cbnd)
							{
								cbnd.enabled = false;
							}
						}
					}
				}
			}

			if (SM.CurrentState == "OpenHeroManagement")
			{
				CreateTapOnHeroesSideButton();
			}
		}

		/// <summary>
		/// Hides the shop and upgrade buttons on the open card details, waits 0.3 s, then forces a
		/// layout rebuild so the use button is at its final position before the tap marker is
		/// attached to it.
		/// </summary>
		IEnumerator CreateUseTapIndicator()
		{
			CardDetails details = Singleton<HeroManagementUI>.Instance.deckManagement.cardDetailsPosition.GetComponentInChildren<CardDetails>();
			if (details)
			{
				DisableButton(details.shopButton.gameObject);
				DisableButton(details.upgradeButton.gameObject);
				yield return new WaitForSeconds(0.3f);
				LayoutRebuilder.ForceRebuildLayoutImmediate(details.transform as RectTransform);
				CreateTapHere(details.useButton.gameObject);
			}
		}

		/// <summary>
		/// Invoked by name 0.5 s after HeroManagementOpened; points at the cards button and shows
		/// the next message.
		/// </summary>
		public void TapOnCards()
		{
			CreateTapHere(Singleton<HeroManagementUI>.Instance.cardsButton.gameObject);
			CreateNextMessageUI();
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			// The missions side button is disabled here and enabled again on HeroManagementOpened.
			if (change.To == "OpenHeroManagement")
			{
				Singleton<FrontEnd>.Instance.missionsSideButton.DisableButton();
				Singleton<HeroManagementUI>.Instance.SkillsHidden = true;
			}
			else if (change.To == "HeroManagementOpened")
			{
				// Selects the initial archetype; the page lookup for cardToEquip in
				// OpenCardManagement uses this same archetype.
				Singleton<HeroManagementUI>.Instance.SelectArchetype(SingletonConfig<ArchetypeManager>.Instance.initialArchetype);
				Singleton<FrontEnd>.Instance.missionsSideButton.EnableButton();
				Singleton<HeroManagementUI>.Instance.backButton.gameObject.SetActive(false);
				DisableButton(Singleton<HeroManagementUI>.Instance.talentsButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.trainArchetype.trainButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.fusionButton.gameObject);
				Invoke("TapOnCards", 0.5f);
			}
			else if (change.To == "OpenCardManagement")
			{
				// Clears the previous message and tap marker, then disables fusion, the page
				// arrows, the cards and hire buttons, every deck tab and each deck slot button,
				// leaving dragging as the only action.
				DestroyUIElement();
				DestroyTapHere();
				DisableButton(Singleton<HeroManagementUI>.Instance.fusionButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.deckManagement.leftArrowButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.deckManagement.rightArrowButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.cardsButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.hireButton.gameObject);

				foreach (Transform child in Singleton<HeroManagementUI>.Instance.cardDecksContainer.transform)
				{
					DisableButton(child.gameObject);
				}

				foreach (Transform child in Singleton<HeroManagementUI>.Instance.deckManagement.cardsInDeckLayout.transform)
				{
					Button b = child.GetComponentInChildren<Button>();
					if (b)
					{
						b.interactable = false;
					}
				}
				// A page of -1 or lower means no page was found, and the current page is kept.
				int pageNumber = Singleton<HeroManagementUI>.Instance.deckManagement.GetPageNumberForCard(cardToEquip.Id, SingletonConfig<ArchetypeManager>.Instance.initialArchetype);
				if (pageNumber > -1)
				{
					Singleton<HeroManagementUI>.Instance.deckManagement.SetCurrentPage(pageNumber);
					Singleton<HeroManagementUI>.Instance.deckManagement.GoToCurrentPage();
				}
			}
			else if (change.To == "CloseHeroManagement")
			{
				// Completion is reported as soon as this state is entered. The deck slots and
				// collection are then locked again so no further card can be moved, and the back
				// button is the only tap target.
				DestroyDragIndicator();
				CreateNextMessageUI();
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				foreach (Transform child in Singleton<HeroManagementUI>.Instance.deckManagement.cardsInDeckLayout.transform)
				{
					Button b = child.GetComponentInChildren<Button>();
					if (b)
					{
						b.interactable = false;
					}
				}
				CardButtonNew[] cbns = Singleton<HeroManagementUI>.Instance.deckManagement.cardCollectionLayout.GetComponentsInChildren<CardButtonNew>();
				for (int i = 0; i < cbns.Length; i++)
				{
					Button btn = cbns[i].gameObject.GetComponent<Button>();
					if (btn)
					{
						btn.onClick.RemoveAllListeners();
					}
					CardButtonNewDrag cbnd = cbns[i].GetComponent<CardButtonNewDrag>();
					if (cbnd)
					{
						cbnd.enabled = false;
					}
				}
				DestroyTapHere();
				Singleton<HeroManagementUI>.Instance.backButton.gameObject.SetActive(true);
				DisableButton(Singleton<HeroManagementUI>.Instance.talentsButton.gameObject);
				CreateTapHere(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
				CreateNextMessageUI();
			}
			else if (change.To == "Finished")
			{
				// Removes the tap marker and message, then destroys this step's GameObject.
				DestroyTapHere();
				DestroyUIElement();
				Destroy(gameObject);
			}
		}

		/// <summary>
		/// Map interaction and hero-card taps return true only after the step has left Inactive.
		/// Closing card details returns true only in CardDetails or OpenCardManagement. The quest
		/// screen and the two shop events always return true.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (SM.CurrentState != "Inactive")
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
			if (e == "CanCloseCardDetails")
			{
				if (SM.CurrentState == "CardDetails" || SM.CurrentState == "OpenCardManagement")
				{
					return true;
				}
			}
			if (e == "CanShowQuestScreen")
			{
				return true;
			}
			if (e == "ShopCanOpen")
			{
				return true;
			}
			if (e == "ShopUnlocked")
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Always returns false, so this step reports no map location as disabled.
		/// </summary>
		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			return false;
		}
	}
}
