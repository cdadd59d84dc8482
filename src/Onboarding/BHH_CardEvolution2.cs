/*
 * Runs on the evolution screen. It asks the server to grant the selected card's evolution
 * resources, applies the returned gold and materials to the player, then guides a tap on evolve.
 * Intro disables the store and currency buttons and sends the give_evolution_resources command.
 * The packet's validate callback adds the rewards and calls SetUpEvolutionUI, which refreshes the
 * screen, turns off the dimmer, disables the back, shop and craft buttons and hooks OnClickEvolve.
 * An evolve tap sends OK; Finished restores those controls, removes the listener, completes the
 * step and destroys it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Onboarding
{
    public class BHH_CardEvolution2 : OnboardingStep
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
            // OK moves the state machine on from whichever state accepts it.
            SendEvent("OK");
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if (change.To == "Intro")
            {
                CreateNextMessageUI();
                if (Singleton<MapHeaderUI>.Instance)
                {
                    Singleton<MapHeaderUI>.Instance.store.DisableButton();
                    foreach (Button button in Singleton<MapHeaderUI>.Instance.currencyButtons)
                    {
                        button.interactable = false;
                    }
                }
                
                if (Singleton<EvolutionUI>.Instance)
                {
                    GiveEvolutionResources(Singleton<EvolutionUI>.Instance.SelectedCard);
                }
            }
            else if (change.To == "EvoComplete")
            {
                DestroyUIElement();
                CreateNextMessageUI(OnClickOk);
                if (Singleton<EvolutionUI>.Instance)
                {
                    Singleton<EvolutionUI>.Instance.evolveButton.onClick.AddListener(OnClickEvolve);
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

                if (Singleton<EvolutionUI>.Instance)
                {
                    // Restores the dimmer and the buttons that SetUpEvolutionUI turned off.
                    Singleton<EvolutionUI>.Instance.dimmer.enabled = true;
                    EnableButton(Singleton<EvolutionUI>.Instance.backButton.gameObject);
                    EnableButton(Singleton<EvolutionUI>.Instance.shopButton.gameObject);
                    Singleton<EvolutionUI>.Instance.evolveButton.onClick.RemoveListener(OnClickEvolve);
                }
                DestroyUIElement();
                SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
        }

        private void GiveEvolutionResources(Card card)
        {
            // Pushes the connecting indicator; the validate callback pops it when the response is
            // handled.
            Singleton<ConnectingUI>.Instance.Push();
            CommandManager.Command cmd = new CommandManager.Command();
            cmd.cmd = "give_evolution_resources";
            // The server identifies the card by its persistent data id.
            cmd.args.Add("card", card.GetPersistentData().id);
            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(cmd);

            packet.validate = delegate (object response)
            {
                Singleton<ConnectingUI>.Instance.Pop();

                Debug.Log("Server  response: " + response);

                // Reads the first command's resp object: gold is added to the player's gold, and
                // materials is parsed as a name-to-count map whose entries each go to
                // AddCraftingMaterials. Example: gold 500 and one material counted 3 add 500 gold
                // and 3 of that material.
                JArray responses = response as JArray;
                JObject resp = responses[0]["resp"] as JObject;

                int gold = (int)resp["gold"];
                Dictionary<string, int> materials = JsonConvert.DeserializeObject<Dictionary<string, int>>(resp["materials"].ToString());

                Singleton<Session>.Instance.Player.Gold += gold;
                foreach (KeyValuePair<string, int> material in materials)
                {
                    Singleton<Session>.Instance.Player.AddCraftingMaterials(material.Key, material.Value);
                }

                // The UI is set up only after the response, so the refreshed screen reflects the
                // granted resources.
                SetUpEvolutionUI();
                return true;
            };
            Singleton<CommandManager>.Instance.AddPacket(packet);
        }

        private void SetUpEvolutionUI()
        {
            Singleton<EvolutionUI>.Instance.RefreshUI();
            Singleton<EvolutionUI>.Instance.dimmer.enabled = false;
            DisableButton(Singleton<EvolutionUI>.Instance.backButton.gameObject);
            DisableButton(Singleton<EvolutionUI>.Instance.shopButton.gameObject);
            CreateTapHere(Singleton<EvolutionUI>.Instance.evolveButton.gameObject);
            Singleton<EvolutionUI>.Instance.evolveButton.onClick.AddListener(OnClickEvolve);
            // Each material requirement row's craft button is disabled so nothing is crafted
            // during the step.
            foreach (Transform child in Singleton<EvolutionUI>.Instance.materialRequirements.transform)
            {
                var evolutionMaterialUI = child.gameObject.GetComponent<EvolutionMaterialUI>();
                DisableButton(evolutionMaterialUI.craftButton.gameObject);
            }
        }
    }
}
