/*
 * Drives the second tutorial fight using the same deck override and completion check as the other
 * dungeon steps. It activates on the front end once both the quest UI and this step's own machine
 * are Inactive. The Intro state focuses the first ally's card list. PlayFirstCard and
 * PlaySecondCard force specific card plays. WaitForHeal and WaitForBattleOver release those forced
 * plays again. NeedsToComplete reports which gated events the step holds, and Sunshine targeting
 * is held in every state but WaitForBattleOver.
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
public class BHH_SecondDungeon : OnboardingStep, IOverrideDeck
{
    [JsonProperty, JsonConverter(typeof (ConfigResourceConverter))]
    public Dungeon dungeon;

    public List<ArchetypeDeck> archetypeDecks;
    /// <summary>
    /// Returns a copy of the cards of the first entry whose archetype Id matches, or an empty list
    /// when none matches.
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
    /// Always returns an empty list.
    /// </summary>
    public List<GameObject> GetEnemyDeck(int i)
    {
        return new List<GameObject>();
    }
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
        // Completion takes priority over activation. Once the dungeon is completed, the step is
        // reported and destroyed.
        if (Singleton<FrontEnd>.Instance && Singleton<Session>.Instance && Singleton<Session>.Instance.Player && Singleton<Session>.Instance.Player.HasCompletedDungeon(this.dungeon))
        {
            SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
            UnityEngine.Object.Destroy(base.gameObject);
        }
        else
        {
            if (Singleton<FrontEnd>.Instance && Singleton<QuestUI>.Instance.SM.CurrentState == "Inactive" && SM.CurrentState == "Inactive")
            {
                this.SM.SendEvent("Activate");
            }
        }


    }

    public override void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        base.OnStateMachineStateChange(change);
        LeadToDungeon(change);
        if (change.To == "BeginFight")
        {
            Game.Instance.CardUI.SwitchHeroButton.gameObject.SetActive(false);
        }
        else
        {
            if (change.To == "Intro")
            {
                // The focus is on the card list of the first combatant returned by GetAllies(0).
                Combatant combatant = Game.Instance.GetAllies(0)[0];
                this.CreateFocusIndicator(combatant.CardUI.CardList.transform as RectTransform);
                // OnClickOk is passed as the message callback here. The play states use the plain
                // message.
                CreateNextMessageUI(OnClickOk);
            }
            else if (change.To == "PlayFirstCard")
            {
                DestroyFocusIndicator();
                CreateNextMessageUI();
                // FreeCardPlay is later called with the same first two arguments used in these
                // forced plays, (0, 0) and (0, 1).
                ForceCardPlay(0, 0, 1);
            }
            else if (change.To == "PlaySecondCard")
            {
                CreateNextMessageUI();
                ForceCardPlay(0, 1, 1);
            }
            else if (change.To == "WaitForHeal")
            {
                // Both forced cards are released and the message removed. OK is then sent at once
                // from within the handler.
                FreeCardPlay(0, 0);
                FreeCardPlay(0, 1);
                DestroyUIElement();
                SM.SendEvent("OK");
            }
            else if (change.To == "PlayHealCard")
            {
                CreateNextMessageUI();
            }
            else if (change.To == "WaitForBattleOver")
            {
                // The forced cards are released again here, so this state works even if
                // WaitForHeal was never entered.
                FreeCardPlay(0, 0);
                FreeCardPlay(0, 1);
                DestroyUIElement();
            }
            else
            {
                if (change.To == "GiveDungeonRewards")
                {
                    // Entering GiveDungeonRewards changes nothing.
                    return;
                }
                if (change.To == "FrontEnd")
                {
                    // On returning to FrontEnd, any message and tap marker left over are cleared.
                    DestroyUIElement();
                    DestroyTapHere();
                }
            }
        }

    }

    public override bool NeedsToComplete(string e)
    {
        // AllowPerks, ShuffleCards and CanShowQuestScreen are claimed in every state.
        // AlwaysTargetSunshine is claimed in every state except WaitForBattleOver.
        if (e == "AllowPerks")
        {
            return true;
        }
        if (e == "ShuffleCards")
        {
            return true;
        }
        if ((e == "AlwaysTargetSunshine") && (this.SM.CurrentState != "WaitForBattleOver"))
        {
            return true;
        }
        if (e == "CanShowQuestScreen")
        {
            return true;
        }
        return false;
    }
}
}
