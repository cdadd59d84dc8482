/*
 * Drives an in-game debug panel that lists every ally and enemy as an entry, tracks one selected
 * combatant and mirrors that combatant's chosen card in a single shared card button. CollectCards
 * instantiates the entries, while RefreshCharacters rebinds existing entries in place. Both
 * register each entry with the ActivationController, paired with a predicate that is true only
 * while that entry's combatant is selected. NextCombatant and PrevCombatant move the selection
 * through allies, then enemies, by list index, wrapping between the two lists, and then refresh
 * the shown card. Other systems read per-combatant debug flags through the query methods, which
 * fall back to false or zero when no entry matches.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static DungeonBase;
using TMPro;
using AdvancedInspector;
using Cysharp.Text;

[AdvancedInspector(InspectDefaultItems = true)]
public class ActionDebugger : MonoBehaviour
{
    public GameObject CharacterEntryPrefab;
    public CardButtonNew CardButton;
    public Transform cardPos;
    public GameObject Panel;
    public CanvasGroup MasterCanvas;

    [HideInInspector]
    public List<CombatantData> Enemies;
    public List<Combatant> AllEnemies;

    public Combatant SelectedCombatant { get; set; }
    /// <summary>
    /// Assigned in Awake, and nothing in this class clears it, so IsActive stays true once an
    /// instance has woken.
    /// </summary>
    [HideInInspector]
    public static ActionDebugger Instance;
    ActivationController Activation;

    public float[] SlowDownSpeeds;

    public static bool IsActive()
    {
        return Instance != null;
    }

    public int SlowDown { get; set; }

    void Awake()
    {
        Instance = this;
        SlowDown = 0;

        // The shared card button is built from the global card prefab and parked at the local
        // origin of cardPos.
        var g = Instantiate(SingletonConfig<Globals>.Instance.cardPrefab);
        CardButton = g.GetComponent<CardButtonNew>();

        CardButton.DontShowHeroIcon = true;

        CardButton.transform.SetParent(cardPos);
        g.transform.localPosition = Vector3.zero;

        if (CardButton)
        {
            // The button stays hidden through its canvas group until SetCard receives a card, and
            // a null card hides it the same way.
            CardButton.GetComponentInChildren<CanvasGroup>().alpha = 0;
            CardButton.gameObject.AddComponent<CardButtonMovement>();
        }

        // The controller must exist before CollectCards or RefreshCharacters add entries to it.
        Activation = new ActivationController();
    }

    public void SetCard(Card card)
    {
        if (CardButton)
        {
            if (card)
            {
                CardButton.GetComponentInChildren<CanvasGroup>().alpha = 1;
                CardButton.SetCard(card);
            }
            else
            {
                CardButton.GetComponentInChildren<CanvasGroup>().alpha = 0;
            }
        }
    }

    public void CreateCardInstance()
    {
        // Asks the selected combatant's entry for a fresh card and maxes it when that entry's
        // MaxCard flag is set. It shows the card through CardButton directly, bypassing SetCard,
        // so the button's alpha is left unchanged. Nothing happens when no entry matches or no
        // card is returned.
        ActionDebuggerCharacter adc = GetCharacter(SelectedCombatant);
        if (adc)
        {
            Card card = adc.CreateCardInstance();

            if (card)
            {
                if (ShouldMaxCard(SelectedCombatant))
                    card.SetAllMaxedOut();

                CardButton.SetCard(card);
            }
        }
    }

    public void CastCard()
    {
        // Runs the selected entry's card action, then returns the shared button to its origin at
        // unit scale whether or not an entry was found.
        ActionDebuggerCharacter adc = GetCharacter(SelectedCombatant);
        if (adc)
        {
            adc.DoCardAction();
        }

        CardButton.transform.localPosition = Vector3.zero;
        CardButton.transform.localScale = Vector3.one;
    }

    public void CancelCast()
    {
        CardButton.transform.localPosition = Vector3.zero;
        CardButton.transform.localScale = Vector3.one;

        ActionDebuggerCharacter adc = GetCharacter(SelectedCombatant);
        if (adc)
        {
            adc.CancelCardAction();
        }
    }

    public void Reset()
    {
        // Replacing the controller discards every registration, and RefreshCharacters then
        // re-registers the current panel children.
        Activation = new ActivationController();

        RefreshCharacters();
    }

    private void Update()
    {
        float alpha = 1f;
        if (GameCamera.IsDoingIntro())
        {
        }
        MasterCanvas.alpha = alpha;
        if (Activation != null)
        {
            Activation.Update();
        }

        // An entry counts as another character acting when its PreventCharging flag is set and it
        // is not bound to the selected combatant.
        bool otherCharacterActing = false;
        bool active = false;
        foreach (Transform child in Panel.transform)
        {
            if (child.gameObject.activeSelf)
                active = true;

            ActionDebuggerCharacter adc = child.GetComponent<ActionDebuggerCharacter>();
            if (adc && adc.PreventCharging && SelectedCombatant != adc.MyCombatant)
            {
                otherCharacterActing = true;
            }
        }

        // With no active child, including an empty panel, the controller is rebuilt on every frame
        // until some entry becomes active.
        if (!active)
        {
            Reset();
        }

        // The button accepts drags and shows full colour during card selection, or in any state
        // while another character is acting; otherwise it is locked and desaturated.
        if (Game.Instance.GameManager.CurrentState != SynchronizedGame.State.SelectingCards && !otherCharacterActing)
        {
            CardButton.DisableDrag = true;
            CardButton.Desaturate = true;
        }
        else
        {
            CardButton.DisableDrag = false;
            CardButton.Desaturate = false;
        }
    }

    public void CollectCards()
    {
        List<Combatant> allies = Game.Instance.GetAllies();
        List<Combatant> enemies = Game.Instance.GetEnemies();


        // Allies are added in reverse list order and enemies in list order, so the panel shows the
        // last ally first.
        for (int i = allies.Count - 1; i >= 0; i--)
        {
            Combatant c = allies[i];
            CreateEntry(c, Panel);
        }

        // Add Enemies
        foreach (Combatant copycat in enemies)
        {
            CreateEntry(copycat, Panel);
        }

        // Selects the first ally, so at least one ally must exist.
        SelectedCombatant = Game.Instance.GetAllies()[0];
        UpdateSelectedCard();
    }

    // Update a Character slot to the next Combatant without destroying and creating new gameobjects
    public void RefreshCharacters()
    {
        List<Combatant> allies = Game.Instance.GetAllies();
        List<Combatant> enemies = Game.Instance.GetEnemies();

        // Children are consumed in sibling order with the same reversed-ally-then-enemy ordering
        // as CollectCards. Combatants beyond the child count get no entry, and surplus children
        // keep their old binding.
        int index = 0;
        for (int i = allies.Count - 1; i >= 0; i--)
        {
            Combatant ally = allies[i];
            if (Panel.transform.childCount > index)
            {
                // Add Allies
                Transform child = Panel.transform.GetChild(index++);
                if (child)
                {
                    ActionDebuggerCharacter adc = child.GetComponent<ActionDebuggerCharacter>();
                    if (adc)
                    {
                        adc.Init(this, ally);
                        // Each closure captures the combatant bound to that slot, so the
                        // controller can test it against the current selection.
                        Activation.Add(adc.gameObject, () => ally == SelectedCombatant);
                    }
                }
            }
        }

        // Add Enemies
        foreach (Combatant enemy_copy in enemies)
        {
            if (Panel.transform.childCount > index)
            {
                Transform child = Panel.transform.GetChild(index++);
                if (child)
                {
                    ActionDebuggerCharacter adc = child.GetComponent<ActionDebuggerCharacter>();
                    if (adc)
                    {
                        adc.Init(this, enemy_copy);

                        Combatant c = enemy_copy;
                        Activation.Add(adc.gameObject, () => c == SelectedCombatant);
                    }
                }
            }
        }
    }

    void CreateEntry(Combatant combatant, GameObject panel)
    {
        GameObject g = Instantiate(CharacterEntryPrefab);
        if (g)
        {
            // Passing false keeps the prefab's local transform values under the panel. The entry
            // is registered even if it lacks an ActionDebuggerCharacter.
            g.transform.SetParent(panel.transform, false);

            ActionDebuggerCharacter adc = g.GetComponent<ActionDebuggerCharacter>();
            if (adc)
            {
                adc.Init(this, combatant, true);
            }

            Activation.Add(g, () => combatant == SelectedCombatant);
        }
    }

    public void NextCombatant()
    {
        List<Combatant> allies = Game.Instance.GetAllies();
        List<Combatant> enemies = Game.Instance.GetEnemies();

        // Get Curr Faction and Index
        int faction = -1;
        int index = -1;
        // Faction 0 means ally and 1 means enemy; -1 for both means the selection is in neither
        // list.
        GetCurrCombatantFactionAndIndex(out faction, out index);

        if (faction == -1 && index == -1)
        {
            // Maybe null, just return ally 0
            SelectedCombatant = allies[0];
        }
        else
        {
            // Get Next
            if (faction == 0)
            {
                // Example with 3 allies and 2 enemies: ally index 2 moves to enemy 0, and enemy 1
                // wraps to ally 0. The order follows list indices, not the reversed panel order.
                if (index < allies.Count - 1)
                    index += 1;
                else
                {
                    faction = 1;
                    index = 0;
                }
            }
            else
            {
                if (index < enemies.Count - 1)
                    index += 1;
                else
                {
                    faction = 0;
                    index = 0;
                }
            }

            SelectedCombatant = faction == 0 ? allies[index] : enemies[index];
        }

        UpdateSelectedCard();
    }

    public void PrevCombatant()
    {
        List<Combatant> allies = Game.Instance.GetAllies();
        List<Combatant> enemies = Game.Instance.GetEnemies();

        // Get Curr Faction and Index
        int faction = -1;
        int index = -1;
        GetCurrCombatantFactionAndIndex(out faction, out index);

        if (faction == -1 && index == -1)
        {
            // Maybe null, just return ally 0
            SelectedCombatant = allies[0];
        }
        else
        {
            // Get Previous
            if (faction == 0)
            {
                // Stepping back from ally 0 goes to the last enemy, and stepping back from enemy 0
                // goes to the last ally.
                if (index > 0)
                    index -= 1;
                else
                {
                    faction = 1;
                    index = enemies.Count - 1;
                }
            }
            else
            {
                if (index > 0)
                    index -= 1;
                else
                {
                    faction = 0;
                    index = allies.Count - 1;
                }
            }

            SelectedCombatant = faction == 0 ? allies[index] : enemies[index];
        }

        UpdateSelectedCard();
    }

    public void GetCurrCombatantFactionAndIndex(out int faction, out int index)
    {
        // Allies are searched first, so a combatant present in both lists reports as an ally.
        faction = index = -1;

        List<Combatant> allies = Game.Instance.GetAllies();
        List<Combatant> enemies = Game.Instance.GetEnemies();

        // Get Curr Faction and Index
        for (int i = 0; i < allies.Count; i++)
        {
            if (allies[i] == SelectedCombatant)
            {
                faction = 0;
                index = i;
                return;
            }
        }

        for (int i = 0; i < enemies.Count; i++)
        {
            if (enemies[i] == SelectedCombatant)
            {
                faction = 1;
                index = i;
                return;
            }
        }
    }

    public void UpdateSelectedCard()
    {
        // A null SelectedCard hides the button through SetCard. With no matching entry, the button
        // keeps its current card.
        ActionDebuggerCharacter adc = GetCharacter(SelectedCombatant);

        if (adc)
        {
            SetCard(adc.SelectedCard);
        }
    }

    public ActionDebuggerCharacter GetCharacter(Combatant c)
    {
        // A linear scan of panel children returns the first entry bound to c, or null.
        foreach (Transform child in Panel.transform)
        {
            ActionDebuggerCharacter adc = child.GetComponent<ActionDebuggerCharacter>();
            if (adc && adc.MyCombatant == c)
            {
                return adc;
            }
        }
        return null;
    }

    public bool ShouldMaxCard(Combatant c)
    {
        // Each flag query looks the entry up twice and answers false or zero when c has no entry.
        return GetCharacter(c) == null ? false : GetCharacter(c).MaxCard;
    }

    public float GetAccuracyModifier(Combatant c)
    {
        return GetCharacter(c) == null ? 0 : GetCharacter(c).AccuracyModifier;
    }

    public float GetAgilityModifier(Combatant c)
    {
        return GetCharacter(c) == null ? 0 : GetCharacter(c).AgilityModifier;
    }

    public bool ShouldKeepAlive(Combatant c)
    {
        return GetCharacter(c) == null ? false : GetCharacter(c).KeepAlive;
    }

    public bool ShouldAlwaysPerk(Combatant c)
    {
        return GetCharacter(c) == null ? false : GetCharacter(c).AlwaysPerk;
    }

    public bool PreventCharging(Combatant c)
    {
        return GetCharacter(c) == null ? false : GetCharacter(c).PreventCharging;
    }
}
