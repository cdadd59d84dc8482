/*
 * Guides the player from the map into the card shop and through buying and opening a pack, using
 * the Intro, CardShop, BoughtPack, PackOpened and Finished states on SM. Update watches for the
 * buy-cards quest to become active once CardUpgrade is done, and then pushes SM into the flow.
 * Intro pulses the store button and disables the side buttons. CardShop re-enables them and locks
 * the shop's back button and dimmer. BoughtPack hands off to the gem step, PackOpened pulses an
 * opened card, and Finished restores and closes the shop. NeedsToComplete gates map interaction,
 * quest collection, paying and opening the shop by the current state.
 */
using UnityEngine;

namespace Onboarding
{
    public class BuyCardsMonty : BuyCards
    {

      

        public override bool SendEvent(string e)
        {
            // On a "Map" event the store and currency buttons are disabled before SM is checked,
            // even when SM has no "Map" transition.
            if (e == "Map")
            {
                MapHeaderUI.Instance.store.DisableButton();
                foreach (var button in MapHeaderUI.Instance.currencyButtons)
                {
                    button.interactable = false;
                }
            }

            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }
        public override bool  AllowUIDuringShop
        {get {return(SM.CurrentState == "CardShop" || SM.CurrentState == "PackOpened");}}

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Intro")
            {
                CreateNextMessageUI();

                // These side buttons stay disabled from Intro until the CardShop branch re-enables
                // them.
                DisableButton(FrontEnd.Instance.missionsSideButton);
                DisableButton(FrontEnd.Instance.heroesSideButton);
                DisableButton(FrontEnd.Instance.mailBoxSideButton);
                MapHeaderUI.Instance.store.EnableButton();

                // This pulse is removed again on entering CardShop.
                AddPulse(MapHeaderUI.Instance.store);
            }
            else if (change.To == "CardShop")
            {
                RemovePulse(MapHeaderUI.Instance.store);

                EnableButton(FrontEnd.Instance.missionsSideButton);
                EnableButton(FrontEnd.Instance.heroesSideButton);
                EnableButton(FrontEnd.Instance.mailBoxSideButton);


                ShopUI.Instance.backButton.gameObject.SetActive(false);
                ShopUI.Instance.dimmerButton.interactable = false;

                ShopUI.Instance.PerformingOnboardingSequence = true;
                DestroyUIElement();
                CreateNextMessageUI();

                foreach (Transform child in ShopUI.Instance.itemsList.transform)
                {

                }
            }
            else if (change.To == "BoughtPack")
            {
                OnboardingManager.Instance.SendEvent(giveGemsStep);
                OnboardingManager.Instance.CompleteStep(this);
                DestroyUIElement();
            }
            else if (change.To == "PackOpened")
            {
                // Only the first CardButtonNew found under the card layout gets a pulse, and the
                // null check keeps a second UIPulse from being added to it.
                CardButtonNew button = CardOpeningUI.Instance.CardLayout.GetComponentInChildren<CardButtonNew>();
                if (button)
                {
                    UIPulse pulse = button.gameObject.GetComponent<UIPulse>();
                    if (pulse == null)
                    {
                        button.gameObject.AddComponent<UIPulse>();
                    }
                }
                CreateNextMessageUI();
            }
            // This is a separate if, but it still fires only on Finished.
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

        protected override void Update()
        {
            base.Update();

            // Polled every frame: while SM and the quest UI are both Inactive and CardUpgrade is
            // complete, it looks for the buy-cards quest among the active quests. QuestUI.Instance
            // is checked for existence before its state machine is read.
            if (SM.CurrentState == "Inactive" && QuestUI.Instance && QuestUI.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" && OnboardingManager.Instance.HasCompleted("CardUpgrade"))
                {
                    // Matches by Id against buyCardsQuest. Find yields null when nothing matches,
                    // so the quest test fails and no event is sent.
                    Quest quest = QuestManager.Instance.ActiveQuests.Find(x => x.Id == buyCardsQuest.Id);
                    if (quest)
                    {
                    //once the buy cards quest shows up, send the message to open the shop
                        SM.SendEvent("ObjectiveOpenCardShop");
                }
            }
        }

        /// <summary>
        /// Returns true when this step claims the event; any event not handled below falls through
        /// to false.
        /// </summary>
        public override bool NeedsToComplete(string e)
        {
            //Cannot interact with the map until the tutorial is over
            if (SM.CurrentState != "Inactive" && e == "InteractWithMap")
                return true;

                           
            //Quest collection must be forced when we need to collect
            if (e == "ForceQuestCollection")
            {
                // While the step is running, quest collection is always forced. When SM is
                // Inactive, it is forced only if CardUpgrade is done and the buy-cards quest is
                // active, the same condition Update uses to start the flow.
                if (SM.CurrentState != "Inactive")
                    return true;


                if (OnboardingManager.Instance.HasCompleted("CardUpgrade"))
                {
                    Quest quest = QuestManager.Instance.ActiveQuests.Find(x => x.Id == buyCardsQuest.Id);
                    if (quest)
                        return true;
                }
            }
            
            // PayForPacks is claimed only during Intro and CardShop; in other states it reaches
            // the final return false.
            if (e == "PayForPacks")
            {
                if(SM.CurrentState == "Intro" || SM.CurrentState == "CardShop")
                    return true;
            }
            // Here the answer is inverted: the shop may open in every state except Intro and
            // CardShop.
            if (e=="ShopCanOpen")
            {
                if(SM.CurrentState == "Intro" || SM.CurrentState == "CardShop")
                    return false;

                return true;
            }
            // ShopUnlocked is claimed in every state.
            if (e == "ShopUnlocked")
            {
                return true;
            
            }

            return false;
        }
    }
}
