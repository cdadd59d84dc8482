/*
 * Runs the Bree card-pack purchase in the shop. Entering CardShop keeps the shop open. BoughtPack
 * sends giveGemsStep to OnboardingManager and records this step as complete. PackOpened stores the
 * opened action cards; Update then pulses the first action card once it is face up, and shows the
 * next message once all of them are face up. Finished unlocks the shop, destroys the step and
 * sends "Close" to the shop's state machine.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Onboarding
{
	public class BuyCardsBree : BuyCards
	{
		/// <summary>
		/// Filled on PackOpened and set back to null once every card is face up, which ends the
		/// reveal checks in Update.
		/// </summary>
		private List<CardButtonNew> ActionCardsToReveal;
		private CardButtonNew ActionCardToPulse;
		private FeederCardButton FeederCardToReveal;

		public override bool SendEvent(string e)
		{
			if (e == "Map")
			{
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

		public override bool AllowUIDuringShop
		{
			get { return (this.SM.CurrentState == "CardShop" || this.SM.CurrentState == "PackOpened"); }
		}

		protected override void Update()
		{
			base.Update();

			if (this.SM.CurrentState == "PackOpened")
			{


				// The feeder card pulses once its front canvas has any alpha above zero; a UIPulse
				// is added only if it has none.
				if (FeederCardToReveal && FeederCardToReveal.FrontCanvas.alpha > 0f)
				{
					UIPulse p = FeederCardToReveal.gameObject.GetComponent<UIPulse>();
					if (p == null)
					{
						FeederCardToReveal.gameObject.AddComponent<UIPulse>();
					}
				}

				if (ActionCardToPulse && ActionCardToPulse.IsFaceUp)
				{
					UIPulse p = ActionCardToPulse.gameObject.GetComponent<UIPulse>();
					if (p == null)
					{
						ActionCardToPulse.gameObject.AddComponent<UIPulse>();
					}
				}


				if (ActionCardsToReveal != null && ActionCardsToReveal.Count > 0)
				{
					// Needs a non-empty list. Clearing the three fields afterwards means the next
					// message is created only once.
					if (ActionCardsToReveal.All(x => x.IsFaceUp))
					{
						CreateNextMessageUI();

						FeederCardToReveal = null;
						ActionCardsToReveal = null;
						ActionCardToPulse = null;
					}
				}
			}
			else if (this.SM.CurrentState == "CardShop")
			{
				foreach (Transform child in Singleton<ShopUI>.Instance.itemsList.transform)
				{
				}
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "CardShop")
			{
				Singleton<ShopUI>.Instance.backButton.gameObject.SetActive(false);
				Singleton<ShopUI>.Instance.dimmerButton.interactable = false;
				Singleton<ShopUI>.Instance.PerformingOnboardingSequence = true;

				DestroyUIElement();
				CreateNextMessageUI();
			}
			else if (change.To == "BoughtPack")
			{
				// The step is recorded as complete at BoughtPack, before the pack is opened; the
				// object itself lives on until Finished.
				SingletonConfig<OnboardingManager>.Instance.SendEvent(giveGemsStep);
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);

				DestroyUIElement();
			}
			else if (change.To == "PackOpened")
			{
				ActionCardsToReveal = Singleton<CardOpeningUI>.Instance.CardLayout.GetComponentsInChildren<CardButtonNew>().ToList();
				// The first card found in CardLayout is the one pulsed once it turns face up.
				ActionCardToPulse = ActionCardsToReveal.First();
			}

			if (change.To == "Finished")
			{
				Singleton<ShopUI>.Instance.PerformingOnboardingSequence = false;
				Singleton<ShopUI>.Instance.dimmerButton.interactable = true;
				Singleton<ShopUI>.Instance.backButton.gameObject.SetActive(true);

				DestroyUIElement();

				Destroy(gameObject);
				SingletonConfig<Shop>.Instance.GetComponent<StateMachine>().SendEvent("Close");
			}
		}

		public override bool NeedsToComplete(string e)
		{
			if (e == "PayForPacks")
			{
				return true;
			}
			return false;
		}
	}
}
