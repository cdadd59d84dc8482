/*
 * Directs a tap on the first perk slot of the card fusion screen, then shows a tip and finishes.
 * Intro highlights slot 0 and disables every other slot. Tapping slot 0 sends ShowTip. The Tip
 * state then detaches the listener and shows the tip message after 2.1 seconds. Confirming the tip
 * sends Finish, which completes and destroys the step.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Onboarding
{
    public class BHH_CardFusion : OnboardingStep
    {
        public override bool SendEvent(string e)
        {
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        public override bool AllowUIDuringShop => true;

        private void OnClickPerk()
        {
            DestroyTapHere();
            SendEvent("ShowTip");
        }

        private void ShowTip()
        {
            CreateNextMessageUI(() =>
            {
                SendEvent("Finish");
            });
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if (change.To == "Intro")
            {
                CreateNextMessageUI(OnClickOk);
                // Counts perk slot children so only the first gets the tap hint and listener;
                // every later slot has its button disabled.
                var index = 0;
                foreach (Transform child in Singleton<CardFusionUI>.Instance.perkSlots.transform)
                {
                    if (index == 0)
                    {
                        var perkInfo = child.gameObject.GetComponent<PerkSlotInfo>();
                        CreateTapHere(perkInfo.perkButton);
                        perkInfo.perkButton.GetComponent<Button>().onClick.AddListener(OnClickPerk);
                    }
                    else
                    {
                        DisableButton(child.gameObject);
                    }
                    index++;
                }
            }
            else if (change.To == "Tip")
            {
                DestroyUIElement();
                // Takes the first Button under slot 0, the one given the listener in Intro, and
                // removes it so further taps no longer send ShowTip.
                var firstPerkSlot = Singleton<CardFusionUI>.Instance.perkSlots.transform.GetChild(0);
                firstPerkSlot.GetComponentInChildren<Button>().onClick.RemoveListener(OnClickPerk);
                // ShowTip is invoked by name after 2.1 seconds.
                Invoke("ShowTip", 2.1f);
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();
                SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
        }
    }
}
