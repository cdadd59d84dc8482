/*
 * Runs the weakness tutorial fight. BeginFight hides the hero switch button, sets the speed of the
 * first ally's second-slot card, and picks an Earth enemy. Intro marks that enemy's charge UI. In
 * ExplainWeakness, Update waits until no message is shown and the enemy's logger displays weakness
 * text, then shows a message. Intro and the ExplainWeakness check both read earthEnemy, so
 * BeginFight must run and find an Earth enemy before them. Completion works like the other dungeon
 * steps.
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
public class BHH_ThirdDungeon : OnboardingStep, IOverrideDeck
{
    [JsonProperty("dungeonCompletesStep"), JsonConverter(typeof (ConfigResourceConverter))]
    public Dungeon DungeonCompletesStep;

    public List<ArchetypeDeck> archetypeDecks;

    /// <summary>
    /// Set only in BeginFight. It stays null if no enemy's first element is Earth.
    /// </summary>
    private Combatant earthEnemy;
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
        if (Singleton<FrontEnd>.Instance && Singleton<Session>.Instance && Singleton<Session>.Instance.Player && Singleton<Session>.Instance.Player.HasCompletedDungeon(this.DungeonCompletesStep))
        {
            SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
            UnityEngine.Object.Destroy(base.gameObject);
        }
        else
        {
            // Requiring UIElementInstance to be null means the message is created once, not again
            // every frame while the weakness text is showing.
            if ((SM.CurrentState == "ExplainWeakness") && (UIElementInstance == null) && (earthEnemy.UI.Logger.IsDisplayingItemOfType(Game.FloatyTextType.Weakness)))
            {
                CreateNextMessageUI(OnClickOk);
            }
        }


    }

    public override void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        base.OnStateMachineStateChange(change);
        if (change.To == "BeginFight")
        {
            Game.Instance.CardUI.SwitchHeroButton.gameObject.SetActive(false);
            CombatantCardUI ui = Game.Instance.GetAllies(0)[0].CardUI;
            if ((bool) ui)
            {
                // Slot index 1, the second slot, is read directly. Its card speed is set to the
                // string "1" and its appearance refreshed.
                CombatantCardUI.CardSlot slot = ui.CardSlots[1];
                if ((bool) slot.CardUI && (bool) slot.CardUI.Card)
                {
                    slot.CardUI.Card.CardSpeed = "1";
                    slot.CardUI.UpdateAppearance(true, false);
                }
            }
            List<Combatant> enemies = Game.Instance.GetEnemies(0);
            // The loop does not break, so if two enemies qualify, the later one in the list is
            // kept.
            for (int i = 0; i < enemies.Count; i++)
            {
                if ((enemies[i].Elements.Count > 0) && (enemies[i].Elements[0] == Card.ECardElement.Earth))
                {
                    earthEnemy = enemies[i];
                }
            }
        }
        else if (change.To == "Intro")
        {
            // The focus indicator on the Earth enemy's charge UI uses an extra Vector2 of (50,
            // 160).
            CreateFocusIndicator(earthEnemy.UI.ChargeUI.transform as RectTransform, new Vector2(50, 160));
            CreateNextMessageUI(OnClickOk);
        }
        else if (change.To == "PlayFirstCard")
        {
            DestroyFocusIndicator();
            CreateNextMessageUI();
            ForceCardPlay(0, 0, 1);
        }
        else if (change.To == "WaitForWeakness")
        {
            // The message is removed and the first forced card released. Then OnCombatantPassed is
            // called with true for the second ally, GetAllies(0)[1].
            DestroyUIElement();
            FreeCardPlay(0, 0);
            Game.Instance.GameManager.OnCombatantPassed(Game.Instance.GetAllies(0)[1], true);
        }
        else
        {
            if (change.To == "ExplainWeakness")
            {
                // Entering ExplainWeakness shows nothing. Its message comes from Update once the
                // weakness text appears.
                return;
            }
            if (change.To == "ShowWheel")
            {
                CreateNextMessageUI(OnClickOk);
            }
            else if (change.To == "WaitForBattleOver")
            {
                DestroyUIElement();
            }
            else if (change.To == "ShowDungeonRewards")
            {
                // When the conversation's callback runs, it sends Deactivate to the state machine
                // on the DungeonCompletion object.
                CreateNextConversation(() =>
                {
                    Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
                });
            }
        }

    }
    public override bool NeedsToComplete(string e)
    {
        // AllowPerks and ShuffleCards are claimed in every state. PauseGame is claimed only in
        // ExplainWeakness or ShowWheel, and only while a message UI instance exists.
        if (e == "AllowPerks")
        {
            return true;
        }
        if (e == "ShuffleCards")
        {
            return true;
        }
        if (e == "PauseGame")
        {
            if ((this.SM.CurrentState == "ExplainWeakness") || (this.SM.CurrentState == "ShowWheel"))
            {
                if (UIElementInstance != null)
                {
                    return true;
                }
            }
        }
        return false;
    }
}
}
