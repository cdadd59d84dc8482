/*
 * Runs a card-shop onboarding step by reacting to the state changes of its state machine SM.
 * Entering CardShop locks the shop's back button and dimmer and shows the next message. BoughtPack
 * tells the onboarding manager to run the gem-giving step and completes this one. Finished
 * restores the shop controls, destroys this object and closes the shop. Events reach SM only when
 * it has a matching transition, and shop UI is allowed only in CardShop and PackOpened.
 */
using UnityEngine;

namespace Onboarding
{
    public class BuyCardsBrom : BuyCards
    {
      

        /// <summary>
        /// Returns true only when SM accepted the event, so callers can tell whether this step
        /// consumed it; an unknown event leaves SM unchanged.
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
        public override bool  AllowUIDuringShop
        {get {return(SM.CurrentState == "CardShop" || SM.CurrentState == "PackOpened");}}

        protected override void Update()
        {
            base.Update();

            if (SM.CurrentState == "CardShop")
            {
                foreach (Transform child in ShopUI.Instance.itemsList.transform)
                {

                }
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "CardShop")
            {
                ShopUI.Instance.backButton.gameObject.SetActive(false);
                ShopUI.Instance.dimmerButton.interactable = false;

                // PerformingOnboardingSequence stays true from CardShop until the Finished branch
                // below resets it.
                ShopUI.Instance.PerformingOnboardingSequence = true;
                DestroyUIElement();
                CreateNextMessageUI();
            }
            else if (change.To == "BoughtPack")
            {
                OnboardingManager.Instance.SendEvent(giveGemsStep);
                OnboardingManager.Instance.CompleteStep(this);
                DestroyUIElement();
            }
            else if (change.To == "PackOpened")
            {
            }

            // This is a separate if, not part of the else-if chain, but it still runs only when
            // the new state is Finished.
            if (change.To == "Finished")
            {
                ShopUI.Instance.PerformingOnboardingSequence = false;
                ShopUI.Instance.dimmerButton.interactable = true;
                ShopUI.Instance.backButton.gameObject.SetActive(true);

               
                DestroyUIElement();
                Destroy(gameObject);
               
                //Hide the shop
                Shop.Instance.GetComponent<StateMachine>().SendEvent("Close");
            }
        }

       

        /// <summary>
        /// Only "PayForPacks" is claimed by this step, whatever state SM is in.
        /// </summary>
        public override bool NeedsToComplete(string e)
        {
            if (e == "PayForPacks")
                return true;

            return false;
        }
    }
}
