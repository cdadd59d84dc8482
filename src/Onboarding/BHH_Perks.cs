/*
 * A scripted perk tutorial for a dungeon fight. It supplies per-archetype player decks and empty
 * enemy decks through IOverrideDeck. Update finishes the step once the configured dungeon is
 * completed. Otherwise, on the front end, it activates from Inactive, and from PreWorldMap it
 * highlights the world map. Each state change then drives the fight UI. PerkIntro locks every card
 * except the second slot of the first active hero. CardInfo marks the info items. PlayCard lets
 * that card be dragged. CardPlayed jumps to performing actions, unlocks all cards and sends OK.
 * NeedsToComplete tells the manager which named events this step holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Newtonsoft.Json;
using AdvancedInspector;

namespace Onboarding
{
public class BHH_Perks : OnboardingStep, IOverrideDeck
{
    [JsonProperty, JsonConverter(typeof (ConfigResourceConverter))]
    public Dungeon dungeon;

    /// <summary>
    /// Card lists keyed by archetype. Entries whose archetype is unset are skipped during lookup.
    /// </summary>
    public List<ArchetypeDeck> archetypeDecks;
    /// <summary>
    /// Returns a new list copied from the first entry whose archetype Id equals a.Id, so callers
    /// can change it without altering the configured cards. With no match, or an empty
    /// archetypeDecks, an empty list is returned. If entries 0 and 2 both match, entry 0's cards
    /// are used.
    /// </summary>
    public List<GameObject> GetPlayerDeck(Archetype a)
    {
        for (int i = 0; i < this.archetypeDecks.Count; i++)
        {
            if (this.archetypeDecks[i].archetype && (this.archetypeDecks[i].archetype.Id == a.Id))
            {
                return new List<GameObject>(this.archetypeDecks[i].cards);
            }
        }
        return new List<GameObject>();
    }

    /// <summary>
    /// Always an empty list, whatever index is passed.
    /// </summary>
    public List<GameObject> GetEnemyDeck(int i)
    {
        return new List<GameObject>();
    }
    /// <summary>
    /// Forwards the event only when the state machine has a transition for it, and returns whether
    /// it did.
    /// </summary>
    public override bool SendEvent(string e)
    {
        if (this.SM.HasTransition(e))
        {
            this.SM.SendEvent(e);
            return true;
        }
        return false;
    }

    protected override void Update()
    {
        base.Update();
        // Completion is checked first. Once the player's record shows the dungeon done, the step
        // is reported and its GameObject destroyed, and the state-driving branch does not run that
        // frame.
        if (Singleton<FrontEnd>.Instance && Singleton<Session>.Instance && Singleton<Session>.Instance.Player && Singleton<Session>.Instance.Player.HasCompletedDungeon(this.dungeon))
        {
            SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
            UnityEngine.Object.Destroy(base.gameObject);
        }
        else
        {
            if (Singleton<FrontEnd>.Instance)
            {
                // Inactive is moved on with Activate as soon as the front end exists. PreWorldMap
                // waits until the manager returns no BHH_EquipCard step and the quest UI's machine
                // is Inactive, then sends HighlightWorldMap.
                if (this.SM.CurrentState == "Inactive")
                {
                    this.SM.SendEvent("Activate");
                }
                else if ((this.SM.CurrentState == "PreWorldMap") && ((SingletonConfig<OnboardingManager>.Instance.GetStep<BHH_EquipCard>() == null) && (Singleton<QuestUI>.Instance.SM.CurrentState == "Inactive")))
                {
                    this.SM.SendEvent("HighlightWorldMap");
                }

            }
        }


    }

    public override bool AllowUIDuringInfoBox
    {
        get
        {
            // True only in CardInfo, the state in which the info box items are marked with focus
            // indicators.
            return (this.SM.CurrentState == "CardInfo");
        }
    }
    public override void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        base.OnStateMachineStateChange(change);
        LeadToDungeon(change);
        if (change.To == "PerkIntro")
        {
            CreateNextMessageUI();
            // The card slots come from the first active member of the player team. If its CardUI
            // is missing, nothing is locked or marked.
            CombatantCardUI ui = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
            if (ui)
            {
                int slotIndex = 0;
                foreach (CombatantCardUI.CardSlot slot in ui.CardSlots)
                {
                    if (slot.CardUI && slot.CardUI.Card)
                    {
                        // Only the card in slot index 1 (the second slot) stays playable. Because
                        // slotIndex counts every slot, empty ones included, the index matches slot
                        // position, not card count.
                        slot.CardUI.Card.Disabled = slotIndex != 1;
                        if (slotIndex == 1)
                        {
                            // For the second-slot card: ForcePerk(false) is called on each of its
                            // PerkActivators, its speed is set to "Instant" and its look
                            // refreshed. A tap marker is placed 50 units above it, and dragging
                            // stays off until PlayCard.
                            foreach (PerkActivator activator in slot.CardUI.Card.GetComponents<PerkActivator>())
                            {
                                activator.ForcePerk(false);
                            }
                            slot.CardUI.Card.CardSpeed = "Instant";
                            slot.CardUI.UpdateAppearance(true, false);
                            CreateTapHere(slot.CardUI.gameObject, false, new Vector3(0f, 50f, 0f));
                            slot.CardUI.DisableDrag = true;
                        }
                    }
                    slotIndex++;
                }
            }
            // The hero switch button is hidden here, and nothing in this class shows it again.
            Game.Instance.CardUI.SwitchHeroButton.gameObject.SetActive(false);
        }
        else if (change.To == "CardInfo")
        {
            // The PerkIntro tap marker is removed first. Then every card info item that has an
            // Icon gets its own focus indicator.
            DestroyTapHere();
            if (InfoBoxUI.Instance)
            {
                CardInfoItem[] cardInfoItems = InfoBoxUI.Instance.infoItems.GetComponentsInChildren<CardInfoItem>();
                for (int i = 0; i < cardInfoItems.Length; i++)
                {
                    if (cardInfoItems[i].Icon)
                    {
                        CreateFocusIndicator(cardInfoItems[i].transform as RectTransform);
                    }
                }
            }
            CreateNextMessageUI();
        }
        else if (change.To == "PlayCard")
        {
            if (InfoBoxUI.Instance)
            {
                // The info box is closed and the CardInfo indicators are removed before the slot
                // rule is applied again.
                InfoBoxUI.Instance.Close();
            }
            DestroyFocusIndicator();
            CreateNextMessageUI();
            CombatantCardUI ui = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
            if (ui)
            {
                int slotIndex = 0;
                foreach (CombatantCardUI.CardSlot slot in ui.CardSlots)
                {
                    if (slot.CardUI && slot.CardUI.Card)
                    {
                        slot.CardUI.Card.Disabled = slotIndex != 1;
                        if (slotIndex == 1)
                        {
                            // Unlike PerkIntro, dragging is allowed here, and the card's Button is
                            // made non-interactable so tapping it does nothing.
                            slot.CardUI.DisableDrag = false;
                            Button cardButton = slot.CardUI.GetComponent<Button>();
                            if (cardButton)
                            {
                                cardButton.interactable = false;
                            }
                        }
                    }
                    slotIndex++;
                }
            }
        }
        else if (change.To == "CardPlayed")
        {
            // After skipping straight to performing actions and removing the message, every card
            // in every slot is re-enabled. OK is then sent from inside this change handler.
            Game.Instance.GameManager.JumpStraightToPerformingActions();
            DestroyUIElement();
            CombatantCardUI ui = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
            if (ui)
            {
                foreach (CombatantCardUI.CardSlot slot in ui.CardSlots)
                {
                    if (slot.CardUI && slot.CardUI.Card)
                    {
                        slot.CardUI.Card.Disabled = false;
                    }
                }
            }
            this.SM.SendEvent("OK");
        }
        else
        {
            if (change.To == "WaitForCard")
            {
                // Entering WaitForCard changes nothing.
                return;
            }
            if (change.To == "FinishThem")
            {
                CreateNextMessageUI();
            }
            else if (change.To == "WaitForBattleOver")
            {
                DestroyUIElement();
            }
            else
            {
                if (change.To == "Finished")
                {
                    // Finished clears both the message and any tap marker still shown.
                    DestroyUIElement();
                    DestroyTapHere();
                }
            }
        }

    }

    public override bool NeedsToComplete(string e)
    {
        // ShuffleCards and CanShowStatusEffects are claimed in every state. ShowBattleProgress is
        // claimed only in ExplainWeakness, and CanTapCard only in PlayCard.
        if (e == "ShuffleCards")
        {
            return true;
        }
        if ((e == "ShowBattleProgress") && (this.SM.CurrentState == "ExplainWeakness"))
        {
            return true;
        }
        if ((this.SM.CurrentState == "PlayCard") && (e == "CanTapCard"))
        {
            return true;
        }
        if (e == "CanShowStatusEffects")
        {
            return true;
        }
        return false;
    }
}
}
