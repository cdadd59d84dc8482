/*
 * Points the player at the evolve button on the card-upgrade screen, then opens evolution through
 * the screen's own handler. Entering Intro shows a message and disables the back, shop, store and
 * currency buttons. It also replaces the evolve button's listeners with OnClickEvolve, which sends
 * Finish. Entering Finished restores the header buttons and hands CompleteStep a callback; that
 * callback starts a coroutine which runs Evolve, re-enables the buttons, reattaches the normal
 * evolve listener and destroys the step.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Onboarding
{
    public class BHH_CardEvolution1 : OnboardingStep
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

        private void OnClickEvolve()
        {
            DestroyTapHere();
            SendEvent("Finish");
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if (change.To == "Intro")
            {
                CreateNextMessageUI();
                // Hints are set up only when the hero management UI is in its CardUpgrade state;
                // otherwise Intro shows the message alone.
                if (Singleton<HeroManagementUI>.Instance && Singleton<HeroManagementUI>.Instance.cardUpgrade && Singleton<HeroManagementUI>.Instance.SM.CurrentState == "CardUpgrade")
                {
                    var upgradeUI = Singleton<HeroManagementUI>.Instance.cardUpgrade;
                    // Transition to evoPanel
                    CreateTapHere(upgradeUI.evolveButton.gameObject);
                    DisableButton(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
                    DisableButton(upgradeUI.shopButton.gameObject);

                    if (Singleton<MapHeaderUI>.Instance)
                    {
                        Singleton<MapHeaderUI>.Instance.store.DisableButton();
                        foreach(Button button in Singleton<MapHeaderUI>.Instance.currencyButtons)
                        {
                            button.interactable = false;
                        }
                    }

                    // All listeners are removed so a tap runs only OnClickEvolve; OpenEvolution
                    // later restores the normal one through AddEvolveListener.
                    upgradeUI.evolveButton.onClick.RemoveAllListeners();
                    upgradeUI.evolveButton.onClick.AddListener(OnClickEvolve);
                }
            }
            else if (change.To == "Finished")
            {
                if (Singleton<MapHeaderUI>.Instance)
                {
                    Singleton<MapHeaderUI>.Instance.store.EnableButton();
                    foreach (Button button in Singleton<MapHeaderUI>.Instance.currencyButtons)
                    {
                        button.interactable = true;
                    }
                }
                if (Singleton<HeroManagementUI>.Instance && Singleton<HeroManagementUI>.Instance.cardUpgrade)
                {
                    // Evolution is started from the callback given to CompleteStep rather than
                    // directly here.
                    SingletonConfig<OnboardingManager>.Instance.CompleteStep(this, () =>
                    {
                        StartCoroutine(OpenEvolution());
                    });
                }
                DestroyUIElement();
            }
        }

        private IEnumerator OpenEvolution()
        {
            // Waits until the end of the frame, then starts Evolve on the cardUpgrade component,
            // so that coroutine belongs to it and not to this step's object.
            yield return new WaitForEndOfFrame();
            Singleton<HeroManagementUI>.Instance.cardUpgrade.StartCoroutine(Singleton<HeroManagementUI>.Instance.cardUpgrade.Evolve());
            EnableButton(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
            EnableButton(Singleton<HeroManagementUI>.Instance.cardUpgrade.shopButton.gameObject);
            Singleton<HeroManagementUI>.Instance.cardUpgrade.evolveButton.onClick.RemoveAllListeners();
            Singleton<HeroManagementUI>.Instance.cardUpgrade.AddEvolveListener();
            // Destroying this GameObject stops coroutines it owns, so that is left as the final
            // step.
            yield return new WaitForEndOfFrame();
            Destroy(gameObject);
        }
    }
}
