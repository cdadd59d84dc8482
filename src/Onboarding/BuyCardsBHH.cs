/*
 * Walks the player through buying a card pack in the shop. Update activates the step once
 * buyCardsAfterDungeon is among the completed dungeons. It keeps tap prompts on gem-buy buttons in
 * PackDetails, closes the shop in Finished, and completes the step once the shop is gone and
 * cardToCheckFor is in the collection. State changes highlight the store button after a short
 * delay, lock side buttons, shop tabs and pack options, and pulse the first opened card; Finished
 * unlocks everything. Each "Map" event locks the store and currency buttons again.
 */
using UnityEngine;
using System;
using System.Linq;

namespace Onboarding
{
	public class BuyCardsBHH : BuyCards
	{
		//this is the step is marked as completed when they buy cards
		public RuntimeCardReference cardToCheckFor;

		public override bool SendEvent(string e)
		{
			if (e == "Map")
			{
				Singleton<MapHeaderUI>.Instance.store.DisableButton();

				foreach (UnityEngine.UI.Button b in Singleton<MapHeaderUI>.Instance.currencyButtons)
				{
					b.interactable = false;
				}
			}

			if (this.SM.HasTransition(e))
			{
				this.SM.SendEvent(e);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Other shop UI is allowed only while the state is CardShop or PackOpened.
		/// </summary>
		public override bool AllowUIDuringShop
		{
			get { return (this.SM.CurrentState == "CardShop" || this.SM.CurrentState == "PackOpened"); }
		}

		protected override void Update()
		{
			base.Update();

			if (this.SM.CurrentState == "Inactive" && Singleton<FrontEnd>.Instance)
			{
				if (Singleton<Session>.Instance.Player.CompletedDungeons.Contains(buyCardsAfterDungeon.Id))
				{
					// This goes through this class's SendEvent, so it reaches the state machine
					// only if the current state has an Activate transition.
					SendEvent("Activate");
				}
			}

			// Prompts are created only while Tapper is null. Each items-list child with a
			// CardPackButton whose Image is set gets CreateTapHere on its BuyGems button.
			if (this.SM.CurrentState == "PackDetails" && Tapper == null)
			{
				foreach (Transform child in Singleton<ShopUI>.Instance.itemsList.transform)
				{
					CardPackButton c = child.GetComponent<CardPackButton>();
					if (c && c.Image)
					{
						CreateTapHere(c.BuyGems.gameObject);
					}

				}
			}

			if (this.SM.CurrentState == "Finished")
			{
				// Closing waits for ShopUI.CanCloseUI, so it is retried each frame until the shop
				// allows it.
				if (Singleton<ShopUI>.Instance != null && Singleton<ShopUI>.Instance.CanCloseUI)
				{
					Singleton<ShopUI>.Instance.Close();
				}
			}

			// Completion is checked only while no ShopUI instance exists, and the card is matched
			// by Id.
			if (Singleton<ShopUI>.Instance == null)
			{
				if (Singleton<Session>.Instance.Player.Collection.Find(delegate (Card x) { return x.Id == cardToCheckFor.Id; }) != null)
				{
					DestroyUIElement();
					DestroyTapHere();
					SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
					Destroy(gameObject);
				}
			}
		}

		/// <summary>
		/// Invoked 0.2 seconds after entering Intro. It frames the store button with a focus
		/// indicator, puts the glint material on the first child Image, and points a tap prompt at
		/// the button.
		/// </summary>
		private void DelayedIntro()
		{
			UnityEngine.UI.Button b = Singleton<MapHeaderUI>.Instance.store.GetComponentInChildren<UnityEngine.UI.Button>();
			CreateFocusIndicator(b.transform as RectTransform);

			UnityEngine.UI.Image itemImage = Singleton<MapHeaderUI>.Instance.store.GetComponentInChildren<UnityEngine.UI.Image>();
			if (itemImage)
			{
				itemImage.material = Globals.UIGlintMaterial;
			}

			CreateNextMessageUI();

			if (b)
			{
				CreateTapHere(b.gameObject);
			}
		}


		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "Intro")
			{
				Invoke("DelayedIntro", 0.2f);
				Singleton<FrontEnd>.Instance.missionsSideButton.DisableButton();
				Singleton<FrontEnd>.Instance.heroesSideButton.DisableButton();
				Singleton<FrontEnd>.Instance.HeroesButton.gameObject.DisableButton();
				// The store button is enabled here, although every "Map" event disables it, so it
				// only becomes usable once Intro is entered.
				Singleton<MapHeaderUI>.Instance.store.EnableButton();
			}
			else if (change.To == "CardShop")
			{
				DestroyTapHere();
				DestroyFocusIndicator();

				// Removes the glint material set in DelayedIntro.
				UnityEngine.UI.Image itemImage = Singleton<MapHeaderUI>.Instance.store.GetComponentInChildren<UnityEngine.UI.Image>();
				if (itemImage)
				{
					itemImage.material = null;
				}

				Singleton<FrontEnd>.Instance.missionsSideButton.EnableButton();
				Singleton<FrontEnd>.Instance.heroesSideButton.EnableButton();
				Singleton<FrontEnd>.Instance.HeroesButton.gameObject.EnableButton();

				// Keeps the shop open for the sequence: the back button is hidden, the dimmer is
				// off and PerformingOnboardingSequence is set until Finished.
				Singleton<ShopUI>.Instance.backButton.gameObject.SetActive(false);
				Singleton<ShopUI>.Instance.dimmerButton.interactable = false;
				Singleton<ShopUI>.Instance.PerformingOnboardingSequence = true;

				DisableButton(Singleton<ShopUI>.Instance.gemStoreButton.gameObject);
				DisableButton(Singleton<ShopUI>.Instance.VIPTab.gameObject);

				DestroyUIElement();
			}
			else if (change.To == "PackDetails")
			{
				DestroyUIElement();
				CreateNextMessageUI();

				if (Singleton<ShopUI>.Instance)
				{
					// Only the first CardPackButton found has its fragment-buy button and toggles
					// disabled, which leaves the gem purchase as the way forward.
					CardPackButton cardPackButton = Singleton<ShopUI>.Instance.itemsList.GetComponentInChildren<CardPackButton>();
					if (cardPackButton)
					{

						DisableButton(cardPackButton.BuyFragments.gameObject);
						foreach (UnityEngine.UI.Toggle tog in cardPackButton.Toggles)
						{
							DisableButton(tog.gameObject);
						}
					}


				}


			}
			else if (change.To == "GemPurchase")
			{
				DestroyUIElement();
				DestroyTapHere();
			}
			else if (change.To == "PackOpened")
			{
				// Adds a UIPulse to the first card in the opening layout unless it already has
				// one.
				CardButtonNew cb = Singleton<CardOpeningUI>.Instance.CardLayout.GetComponentInChildren<CardButtonNew>();
				if (cb)
				{
					UIPulse p = cb.gameObject.GetComponent<UIPulse>();
					if (p == null)
					{
						p = cb.gameObject.AddComponent<UIPulse>();
					}
				}

				CreateNextConversation(() => OnClickOk());
			}



			// This is checked apart from the chain above. It disables the store button again,
			// undoes the CardShop locks and deactivates CardOpeningUI if it exists.
			if (change.To == "Finished")
			{
				Singleton<MapHeaderUI>.Instance.store.DisableButton();
				Singleton<ShopUI>.Instance.PerformingOnboardingSequence = false;
				Singleton<ShopUI>.Instance.dimmerButton.interactable = true;

				Singleton<ShopUI>.Instance.backButton.gameObject.SetActive(true);
				EnableButton(Singleton<ShopUI>.Instance.gemStoreButton.gameObject);
				EnableButton(Singleton<ShopUI>.Instance.VIPTab.gameObject);

				DestroyUIElement();

				if (Singleton<CardOpeningUI>.Instance != null)
				{
					Singleton<CardOpeningUI>.Instance.Deactivate();
				}
			}
		}

		public override bool NeedsToComplete(string e)
		{
			if (this.SM.CurrentState != "Inactive" && e == "InteractWithMap")
			{
				return true;
			}

			// ShopCanOpen returns false in Intro and CardShop and true in every other state.
			if (e == "ShopCanOpen")
			{
				if (this.SM.CurrentState == "Intro" || this.SM.CurrentState == "CardShop")
				{
					return false;
				}

				return true;
			}

			if (e == "ShopUnlocked")
			{
				return true;
			}

			return false;
		}
	}
}
