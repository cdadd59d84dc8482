using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using AdvancedInspector;
using Newtonsoft.Json;
using Onboarding;

/// <summary>
/// A card-driven fighter attached to an effect target; the fields below are shared by deck
/// handling, effect callbacks and Update, so most methods depend on state that other methods set
/// earlier.
/// </summary>
[AdvancedInspector(InspectDefaultItems = true)]
public class Combatant : EffectTarget
{
    /// <summary>
    /// Display name used as a prefix in the PrintCardState log.
    /// </summary>
    public string Title;

    /// <summary>
    /// Elements of this combatant; each one is mapped through GetElementWhichBeats to build the
    /// weaknesses added in ResetCards, and a Neutral first entry skips the monster immunities.
    /// </summary>
    [JsonProperty("elements")]
    public List<Card.ECardElement> Elements;

    /// <summary>
    /// On-demand sprite references; Instantiate() copies these references onto the clone, and
    /// OnDestroy unloads TimeLineSprite.
    /// </summary>
    public OnDemandSprite TimeLineSprite;
    public OnDemandSprite EnemyTeamTimeLineSprite;

    /// <summary>
    /// Source prefabs for the deck; ResetCards copies this list, so drawing never removes entries
    /// from it. TakeCardFromDeck also reads it to restore card levels under an onboarding deck
    /// override.
    /// </summary>
    public List<GameObject> CardPrefabs;
    /// <summary>
    /// Card ids filled from CardPrefabs by OnBeforeExportConfig for serialisation.
    /// </summary>
    [JsonProperty] private List<string> cardPrefabs;
    /// <summary>
    /// Upper bound for the hand; ComputeHandSize takes the smaller of this and the deck size and
    /// may then reserve one slot.
    /// </summary>
    [JsonProperty("cardsInHand")] public int CardsInHand;

    /// <summary>
    /// Used only by GetLimitBreakCardPrefab when no ArchetypeAbilityLimitBreak child exists and
    /// Faction is 1.
    /// </summary>
    public GameObject LimitBreakCardPrefab;
    /// <summary>
    /// Serialised id of LimitBreakCardPrefab; written by OnBeforeExportConfig and resolved back to
    /// a prefab in LoadConfig.
    /// </summary>
    [JsonProperty] private string limitBreakCardPrefab;

    /// <summary>
    /// Visual actor that receives weapons, idle and material refreshes and action termination; many
    /// methods check it for null before use.
    /// </summary>
    public Performer Performer;
    public OnDemandGameObject performerParent;

    public List<ESkinType> Skins;

    /// <summary>
    /// Prefabs still to be drawn: ResetCards fills it, TakeCardFromDeck removes the drawn entry and
    /// DiscardCard appends the played card's prefab again.
    /// </summary>
    private List<GameObject> _Deck;
    /// <summary>
    /// When non-null, this list replaces _Deck for every ActiveDeck read, and _OverrideDeckLevel is
    /// forced onto each card created by CreateAndSetUpCard.
    /// </summary>
    private List<GameObject> _OverrideDeck;
    private int _OverrideDeckLevel;

    [HideInInspector]
    public Card LimitBreakCard;

    [HideInInspector]
    public ArchetypeAbility CrescendoAbility;
    [HideInInspector]
    public CombatantAttackUp CrescendoBuff;

    public Card CardInPlay;
    /// <summary>
    /// Cards that left CardInPlay in WaitForCardToFinish but whose objects still exist; Update
    /// drops entries once their objects are destroyed, and GetActiveLimitBreak searches them.
    /// </summary>
    private List<Card> CardsWaitingToFinish;
    private CombatantUI ui;
    public CombatantCardUI CardUI;
    public Shield CurrentShield;
    /// <summary>
    /// Archetype level captured at the start of ResetCards; CreateLimitBreakCard uses it when no
    /// limit break ability child provides a level.
    /// </summary>
    private int InitialArchetypeLevel;
    /// <summary>
    /// Info panel item shown while this player-controlled combatant may play a card; Update adds
    /// and removes it.
    /// </summary>
    private InfoItemSimple PlayerTurnInfo;

    /// <summary>
    /// Counts notches until this combatant's next action; Awake creates it with an end value of 1,
    /// UseCard sets the end value per card and speed modifiers in OnEffectAdded shift it.
    /// </summary>
    [HideInInspector]
    public NotchCharge NotchCharge;
    /// <summary>
    /// Notch charge of the current freeze effect; while set, GetChargeNotches reports it instead of
    /// NotchCharge. OnEffectRemoved clears it.
    /// </summary>
    [HideInInspector]
    public NotchCharge FrozenCharge;

    /// <summary>
    /// Incremented by NextTurn; the first increment for a non-player combatant sends the speed
    /// onboarding event.
    /// </summary>
    public int turn;
    private Archetype _Archetype;
    /// <summary>
    /// Performers that react to queued events in DispatchReactableEventsToAbilities; rebuilt on
    /// every InstantiateAbilityPerformers call.
    /// </summary>
    private List<ArchetypeAbilityApplyEffects> ApplyEffectAbilities;
    /// <summary>
    /// Maps each weapon prefab named by a card to the one instance created for it; built by
    /// CreateWeapons and read by GetWeapon.
    /// </summary>
    private Dictionary<GameObject, GameObject> WeaponDictionary;
    private TargetingLine targetingLine;
    /// <summary>
    /// Recomputed weakness set written by the effect callbacks and moved into
    /// AppliedElementalWeaknesses on the next Update, then set back to null.
    /// </summary>
    private HashSet<Card.ECardElement> NewAppliedElementalWeaknesses;
    private bool _Dodging;
    /// <summary>
    /// Events queued by InformOfReactableEvent until DispatchReactableEventsToAbilities runs.
    /// </summary>
    private List<ReactableEvent> ReactableEvents;

    /// <summary>
    /// Elements that currently make this combatant take extra damage; OnEffectAdded adds to it at
    /// once, and Update replaces it with the recomputed set.
    /// </summary>
    public HashSet<Card.ECardElement> AppliedElementalWeaknesses = new HashSet<Card.ECardElement>();

    /// <summary>
    /// Every deck operation goes through this, so an override deck hides _Deck completely until
    /// SetOverrideDeck(null, ...) is called.
    /// </summary>
    private List<GameObject> ActiveDeck => _OverrideDeck != null ? _OverrideDeck : _Deck;

    /// <summary>
    /// Builds an override deck of at least HandSize entries by cycling the given cards, using
    /// HandSize as it is at the time of the call; for example, 3 cards and HandSize 5 give A, B, C,
    /// A, B. Passing null drops the override, but the level is stored in both cases.
    /// </summary>
    public void SetOverrideDeck(List<Card> cards, int level)
    {
        _OverrideDeckLevel = level;
        if (cards != null)
        {
            _OverrideDeck = new List<GameObject>();
            var num_cards = Mathf.Max(cards.Count, HandSize);
            for (var i = 0; i < num_cards; ++i)
            {
                _OverrideDeck.Add(cards[i % cards.Count].gameObject);
            }
        }
        else
        {
            _OverrideDeck = null;
        }
    }

    /// <summary>
    /// One weakness per element that has a counter; Neutral has none and adds nothing. For example,
    /// Elements {Fire, Air} yields {Water, Earth}. Duplicates in Elements give duplicate entries.
    /// </summary>
    public List<Card.ECardElement> WeakAgainstElements
    {
        get
        {
            var elements = new List<Card.ECardElement>();

            foreach (var my_el in Elements)
            {
                var weak_el = GetElementWhichBeats(my_el);
                if (weak_el != Card.ECardElement.Neutral)
                {
                    elements.Add(weak_el);
                }
            }

            return elements;
        }
    }

    /// <summary>
    /// Set whenever effects change; Update then refreshes every card button once and clears it.
    /// </summary>
    public bool RefreshCardValues { get; set; }

    /// <summary>
    /// The element cycle is Water &gt; Fire &gt; Earth &gt; Air &gt; Spirit &gt; Water; this
    /// returns the element the argument beats, and Neutral for anything outside the cycle.
    /// </summary>
    public static Card.ECardElement GetElementBeatenBy(Card.ECardElement el)
    {
        switch (el)
        {
            case Card.ECardElement.Water: return Card.ECardElement.Fire;
            case Card.ECardElement.Fire: return Card.ECardElement.Earth;
            case Card.ECardElement.Earth: return Card.ECardElement.Air;
            case Card.ECardElement.Air: return Card.ECardElement.Spirit;
            case Card.ECardElement.Spirit: return Card.ECardElement.Water;
        }
        return Card.ECardElement.Neutral;
    }

    /// <summary>
    /// Inverse of GetElementBeatenBy: returns the element that beats the argument, such as Water
    /// for Fire, and Neutral outside the cycle.
    /// </summary>
    public static Card.ECardElement GetElementWhichBeats(Card.ECardElement el)
    {
        switch (el)
        {
            case Card.ECardElement.Fire: return Card.ECardElement.Water;
            case Card.ECardElement.Earth: return Card.ECardElement.Fire;
            case Card.ECardElement.Air: return Card.ECardElement.Earth;
            case Card.ECardElement.Spirit: return Card.ECardElement.Air;
            case Card.ECardElement.Water: return Card.ECardElement.Spirit;
        }
        return Card.ECardElement.Neutral;
    }

    /// <summary>
    /// True only while a card is in play and in its PerformingAction state; false when no card is
    /// in play.
    /// </summary>
    public bool PerformingCardAction
    {
        get
        {
            if (CardInPlay && CardInPlay.CurrentState == Card.ECardState.PerformingAction)
            {
                return true;
            }

            return false;
        }
    }

    public Combatant TargetCombatant { get; set; }

    /// <summary>
    /// Compared with 0 in PrintCardState and with 1 in GetLimitBreakCardPrefab, and used to pick
    /// allies and enemies from Game.
    /// </summary>
    public int Faction { get; set; }
    /// <summary>
    /// Faction numbers other code compares Faction with; the second faction is the enemy's.
    /// </summary>
    public static class EFaction
    {
        public const int Faction2 = 1;
        public const int Enemy = Faction2;
    }

    /// <summary>
    /// Setting this also points the UI back at this combatant, so the UI object must not be null
    /// when it is assigned.
    /// </summary>
    public CombatantUI UI
    {
        get
        {
            return ui;
        }
        set
        {
            ui = value;
            ui.Combatant = this;
        }
    }

    public Archetype Archetype
    {
        get { return _Archetype; }
        set
        {
            // Normally this will just assign "_Archetype = value", but may
            // load an OnBoarding Archetype (used to help the player understand
            // Archetype passives).
            var over = OnboardingManager.Instance.GetStep(typeof(IOverrideArchetype)) as IOverrideArchetype;
            // With an onboarding override active, a copy of the archetype is instantiated under
            // this combatant, so the override's changes land on that copy and not on the object
            // that was passed in.
            if (value != null && over != null)
            {
                var go = Instantiate(value.gameObject);
                _Archetype = go.GetComponent<Archetype>();
                go.transform.SetParent(gameObject.transform, false);
                over.OverrideArchetype(_Archetype);
            }
            else
            {
                _Archetype = value;
            }

            if (_Archetype)
            {
                // Under the action debugger only limit break performers are instantiated, without
                // their apply-effect wiring; no event buffs, crescendo or other performers are
                // added on this path.
                if (ActionDebugger.IsActive())
                {
                    foreach (var ability in _Archetype.abilities)
                    {
                        if (ability.performerPrefab)
                        {
                            var limit_break = ability.performerPrefab as ArchetypeAbilityLimitBreak;
                            // If this is a limit break we need to instantiate the
                            // performer but we don't want to give it an ApplyEffect
                            if (limit_break)
                            {
                                var go = Instantiate(ability.performerPrefab.gameObject);
                                var performer = go.GetComponent<ArchetypeAbilityPerformer>();
                                if (performer)
                                {
                                    performer.Ability = ability;
                                }
                                go.transform.parent = transform;
                            }
                        }
                    }
                }
                if (!ActionDebugger.IsActive())
                {
                    // The override, if any, chooses the equipped abilities; event buffs and
                    // crescendo are then appended to this same list before the performers are
                    // created.
                    var equippedAbilities = over == null ? _Archetype.GetEquippedAbilities() : over.GetEquippedAbilities(_Archetype);

                    List<ArchetypeAbility> event_buffs = null;
                    var buff_percentages = new List<int>();

                    // Guild war modes give every active static buff the same percentage, taken
                    // from the relevant event's element buff, or 0 when there is no relevant
                    // event.
                    if (GuildWarController.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode))
                    {
                        event_buffs = GuildWarController.Instance.GetActiveEventStaticBuffs();
                        
                        var event_buff_percentage = GuildWarController.Instance.GetRelevantEvent() ? GuildWarController.Instance.GetRelevantEvent().elementBuff : 0;

                        for (var i = 0; i < event_buffs.Count; ++i)
                        {
                            buff_percentages.Add(event_buff_percentage);
                        }
                    }
                    else if (Arena.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode) && Arena.Instance.CurrentWeek != null)
                    {
                        // In arena modes, the battleground buffs use the week's element percentage
                        // and the card of the week buff uses its own percentage; both lists grow
                        // together so that index b pairs a buff with its percentage.
                        event_buffs = GuildWarController.Instance.GetActiveEventStaticBuffs(Arena.Instance.CurrentWeek.battlegroundEffect);
                        for (var i = 0; i < event_buffs.Count; ++i)
                        {
                            buff_percentages.Add(Arena.Instance.CurrentWeek.elementBuffPercentage);
                        }

                        // And now the card of the week
                        event_buffs.Add(Arena.Instance.cardOfTheWeekBuff);
                        buff_percentages.Add(Arena.Instance.CurrentWeek.cardBuffPercentage);
                    }

                    // apply buffs to abilities list
                    if (event_buffs != null)
                    {
                        // Each buff prefab is cloned under this combatant and added as an equipped
                        // ability; its level comes from its paired percentage.
                        for (var b = 0; b < event_buffs.Count; ++b)
                        {
                            var buff = event_buffs[b];
                            var go = Instantiate(buff.gameObject);
                            go.transform.SetParent(transform, false);
                            var ability = go.GetComponent<ArchetypeAbility>();
                            equippedAbilities.Add(ability);

                            // find the level up for this ability in globals
                            var lud = SingletonConfig<Globals>.Instance.GetLevelUpData("PassiveBuff");
                            // Level is the percentage divided by (b - a), truncated; for example
                            // 30 over a difference of 10 gives level 3. Without level-up data the
                            // level falls back to 2.
                            if (lud != null)
                            {
                                // LEVEL = X / (max_buff / max_level)
                                ability.Level = (int)(buff_percentages[b] / (lud.b - lud.a));
                            }
                            else
                            {
                                // fallback value
                                ability.Level = 2;
                            }
                        }
                    }

                    // apply crescendo to abilities list
                    if (BattleCrescendoManager.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode))
                    {
                        // The crescendo ability starts at level 0 and is stored so
                        // ApplyAbilityEffects can recognise its CombatantAttackUp and keep it in
                        // CrescendoBuff.
                        var go = Instantiate(BattleCrescendoManager.Instance.CrescendoBuff.gameObject);
                        go.transform.SetParent(transform, false);
                        var ability = go.GetComponent<ArchetypeAbility>();
                        equippedAbilities.Add(ability);
                        CrescendoAbility = ability;
                        ability.Level = 0;
                    }

                    // Runs after the buff and crescendo additions so their performers are created
                    // too.
                    InstantiateAbilityPerformers(equippedAbilities);
                }
            }
        }
    }

    /// <summary>
    /// Creates one performer instance per ability with a performer prefab, parents it here and
    /// wires it by type: passive buffs, apply-effect abilities and play-card abilities each get
    /// this combatant. Abilities without a prefab are skipped.
    /// </summary>
    void InstantiateAbilityPerformers(List<ArchetypeAbility> abilities)
    {
        ApplyEffectAbilities = new List<ArchetypeAbilityApplyEffects>();

        foreach (var ability in abilities)
        {
            if (ability.performerPrefab)
            {
                var go = Instantiate(ability.performerPrefab.gameObject);
                var performer = go.GetComponent<ArchetypeAbilityPerformer>();
                if (performer)
                {
                    performer.Ability = ability;
                }
                go.transform.parent = transform;

                var passive_buff = go.GetComponent<ArchetypeAbilityPassiveBuff>();
                if (passive_buff)
                {
                    passive_buff.Combatant = this;

                    // If the ability is an "applyEachRound", it means that each round is independent - so any
                    // charges attached to the ability should be "destroyed" even if not entirely completed.
                    // We don't want this behaviour for anything else.  Unfortunately not easy to tell in advance
                    // which charges are which, so we use a component to mark them.
                    if (passive_buff.applyEachRound)
                    {
                        var charges = passive_buff.GetComponentsInChildren<Charge>();
                        foreach (var charge in charges)
                        {
                            charge.gameObject.AddComponent<DestroyOnCharge>();
                        }
                    }
                    else
                    {
                        // Non-per-round passive effects are tied to this combatant's object
                        // through DestroyOnGODestroyed, so they go when it goes rather than when a
                        // charge completes.
                        var effects = passive_buff.GetComponentsInChildren<CardEffectBase>();
                        foreach (var effect in effects)
                        {
                            var destroy_on_go_destroyed = effect.gameObject.AddComponent<DestroyOnGODestroyed>();
                            destroy_on_go_destroyed.Target = gameObject;
                        }
                    }
                }

                // Apply-effect abilities always get DestroyOnCharge on their charges and are kept
                // in ApplyEffectAbilities so queued reactable events can trigger them.
                var apply_effect = go.GetComponent<ArchetypeAbilityApplyEffects>();
                if (apply_effect)
                {
                    apply_effect.Combatant = this;

                    var charges = apply_effect.GetComponentsInChildren<Charge>();
                    foreach (var charge in charges)
                    {
                        charge.gameObject.AddComponent<DestroyOnCharge>();
                    }

                    // Refresh the Targeting to create the lines of action
                    foreach (Transform child in apply_effect.transform)
                    {
                        if (child.GetComponent<Targeting>() != null)
                        {
                            child.gameObject.SetActive(true); // Reset gameObject
                            child.gameObject.SetActive(false);
                        }
                    }

                    ApplyEffectAbilities.Add(apply_effect);
                }

                // The play-card ability's card is owned by this combatant so its effects resolve
                // against it.
                var play_card = go.GetComponent<ArchetypeAbilityPlayCard>();
                if (play_card && play_card.Card)
                {
                    play_card.Card.Owner = this;
                }
            }
        }
    }

    /// <summary>
    /// Sets up per-instance state before Start: the waiting list, a non-null skin list and a fresh
    /// NotchCharge that completes after one notch. Any TimeCharge on the object is removed, so only
    /// notch charging drives this combatant.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        CardsWaitingToFinish = new List<Card>();

        if (Skins == null)
        {
            Skins = new List<ESkinType>();
        }

        NotchCharge = gameObject.AddComponent<NotchCharge>();
        this.NotchCharge.ChargeCounter.EndValue = 1;

        var time_charge = GetComponent<TimeCharge>();
        if (time_charge)
        {
            Destroy(time_charge);
        }
    }

    /// <summary>
    /// Builds the deck and first hand on Start; the Archetype and card prefabs are read at this
    /// point.
    /// </summary>
    void Start()
    {
        ResetCards(true);
    }

    /// <summary>
    /// Tears down what this combatant owns outside its own hierarchy: the card in play is told, the
    /// UI object is destroyed, a persistent targeting line is faded, on-demand assets are unloaded
    /// and the card UI drops its cards.
    /// </summary>
    void OnDestroy()
    {
        if (CardInPlay)
        {
            CardInPlay.OnOwnerDestroyed();
        }

        if (ui != null)
        {
            Destroy(ui.gameObject);
        }

        ClearTargeting();

        performerParent.Unload();

        TimeLineSprite.Unload();

        if (CardUI)
        {
            CardUI.DestroyCards();
        }
    }

    /// <summary>
    /// Adds one permanent hidden-from-nothing resistance effect that raises resistance to a status
    /// effect by 100. When several elements list immunities, each later element overwrites the
    /// choice, so the last element with a non-empty list wins and only its first entry is used.
    /// ResetCards calls this only for combatants without an archetype.
    /// </summary>
    void AddMonsterImmunities()
    {
        if (Elements.Count == 0)
            return;

        if (Elements.Count > 0 && Elements[0] != Card.ECardElement.Neutral)
        {
            var immunity_go = new GameObject();
            immunity_go.AddComponent<CombatantTargeting>();

            var name_to_set = String.Empty;
            ModifyResistance modifier = immunity_go.AddComponent<ModifyResistance>();
            modifier.LevelUpData = new LevelUpDataWithBaseIntValue();
            modifier.LevelUpData.levelUpData = new LevelUpData();
            modifier.LevelUpData.levelUpData.overrides = new LevelUpData.OverrideDictionary();
            modifier.permanent = true;
            modifier.LevelUpData.baseValue = 100;
            modifier.Value = 100;
            modifier.Mode = ModifyResistance.EMode.Increase;

            name_to_set = "Immune To: ";

            foreach (var element in Elements)
            {
                // The immunity table is indexed by the element's enum value.
                if(SingletonConfig<CardManager>.Instance.ElementalImmunities[(int)element].ImmuneTo.Count > 0)
                    modifier.StatusEffectResistance = SingletonConfig<CardManager>.Instance.ElementalImmunities[(int)element].ImmuneTo[0];
            }
            
            // The object's name becomes, for example, "Immune To: Burn " for logs and hierarchy
            // inspection.
            name_to_set += modifier.StatusEffectResistance.ToString() + " ";
            immunity_go.name = name_to_set;

            immunity_go.transform.parent = transform;

            OnEffectAdded(immunity_go);
        }
    }

    // add hardcoded weakness component
    void AddWeaknesses(List<Card.ECardElement> elements)
    {
        if (elements.Count == 0)
            return;

        var weakness_go = new GameObject();
        weakness_go.AddComponent<CombatantTargeting>();

        var name_to_set = String.Empty;
        HealthModificationScaler defensedown = null;

        // Now create defense down scaler
        defensedown = weakness_go.AddComponent<DefenseDown>();
        defensedown.levelUpData = new LevelUpData();
        defensedown.levelUpData.overrides = new LevelUpData.OverrideDictionary();
        defensedown.permanent = true;
        defensedown.Hidden = true;
        defensedown.PercentageValue = SingletonConfig<CardManager>.Instance.StandardWeaknessPercentage;
        defensedown.Factor = 1f + defensedown.PercentageValue / 100f;

        name_to_set = "Weak: ";
        defensedown.ModifierTypes = new List<string>();
        defensedown.BuffTypes = new List<BuffType>();
        
        foreach (var element in elements)
        {
            // The object name lists the elements, for example "Weak: Water Earth ".
            name_to_set += element + " ";
            var buff_type = new BuffType();
            buff_type.TargetType = BuffType.EBuffType.Element;
            buff_type.Element = element;
            defensedown.BuffTypes.Add(buff_type);
        }

        // Called with null after the buff types are filled, so the scaler's modifiers reflect the
        // element list.
        defensedown.UpdateModifiers(null);

        weakness_go.name = name_to_set;

        weakness_go.transform.parent = transform;

        // Going through OnEffectAdded records the elements in AppliedElementalWeaknesses and marks
        // card values for refresh.
        OnEffectAdded(weakness_go);
    }

    /// <summary>
    /// Clones every CardEffectBase child of the performer, inactive ones included, onto this
    /// combatant and sets each up in order: OnCreated, ability link, level computation, the
    /// optional callback, OnApply, then OnEffectAdded. A negative level means the ability is not
    /// active and nothing is applied.
    /// </summary>
    public void ApplyAbilityEffects(ArchetypeAbilityPerformer performer, int level, Action<CardEffectBase> on_created = null)
    {
        if (level >= 0)
        {
            var effects = performer.GetComponentsInChildren<CardEffectBase>(true);
            foreach (var effect in effects)
            {
                var game_object = Instantiate(effect.gameObject);
                game_object.transform.parent = transform;
                game_object.SetActive(true); // Reset gameObject
                var effect_base = game_object.GetComponent<CardEffectBase>();

                if (effect_base)
                {
                    // Only the crescendo ability's CombatantAttackUp is remembered, so crescendo
                    // logic can change that one buff later.
                    if (CrescendoAbility != null && performer.Ability.Id == CrescendoAbility.Id && effect_base as CombatantAttackUp != null)
                    {
                        CrescendoBuff = effect_base as CombatantAttackUp;
                    }

                    effect_base.OnCreated(this, performer.GetComponent<CardSequencer>(), null);
                    effect_base.Ability = performer.Ability;

                    var level_up = effect_base as ICardLevelUp;

                    if (level_up != null)
                    {
                        // The evolution level starts at -1, and OverrideLevelsBasedOnTalents keeps
                        // -1 as -1, so ability effects never use an evolution level; only the
                        // effect level can be changed by talents.
                        var evo_level = -1;
                        var eff_level = level;
                        OverrideLevelsBasedOnTalents(level_up, ref evo_level, ref eff_level);
                        level_up.ComputeLevelValues(evo_level, eff_level);
                    }
                    var charges = game_object.GetComponent<Charge>();
                    if (charges != null)
                    {
                        var evo_level = -1;
                        var eff_level = level;
                        OverrideLevelsBasedOnTalents(level_up, ref evo_level, ref eff_level);
                        charges.ComputeLevelValues(evo_level, eff_level);
                    }

                    if (on_created != null)
                    {
                        on_created.Invoke(effect_base);
                    }

                    effect_base.OnApply(gameObject);

                    // Deal with modifying charge time in a special way - if we're a modifier for the charge
                    // time of a trait, we want to apply the modification to the trait right now.
                    ModifyChargeDuration modifier = effect_base as ModifyChargeDuration;
                    // A charge-duration modifier is applied straight away to matching charges on
                    // the existing limit break card, adding its Value to their EndValue; a limit
                    // break card created later picks these modifiers up in CreateLimitBreakCard
                    // instead.
                    if (modifier != null && LimitBreakCard != null)
                    {
                        var card_level_ups = LimitBreakCard.GetComponents(typeof(ICardLevelUp));
                        foreach (ICardLevelUp card_level_up in card_level_ups)
                        {
                            var target_charge = card_level_up as Charge;
                            if (target_charge != null && modifier.Match(LimitBreakCard))
                            {
                                target_charge.EndValue += modifier.Value;
                            }
                        }
                    }

                }

                OnEffectAdded(game_object);

                // Turn Charges are tied into the turn system, so they require a reference to the combatant
                // it's attached to, if it's attached to the combatant itself.
                var turn_charge = game_object.GetComponent<TurnCharge>();
                var combatant_targeting = game_object.GetComponent<CombatantTargeting>();
                if (turn_charge != null && combatant_targeting != null && combatant_targeting.TargetMode == Targeting.ETargetMode.Self)
                {
                    turn_charge.ChargeCombatant = this;
                }
            }
        }
    }

    /// <summary>
    /// Like ApplyAbilityEffects for a single prefab, but the evolution level starts at 0, which
    /// talents keep at 0, and there is no OnCreated call or callback. The instance is parented here
    /// before OnApply and registered through OnEffectAdded.
    /// </summary>
    public void InstantiateEffect(GameObject prefab, int level)
    {
        var card_effect = Instantiate(prefab);
        card_effect.transform.parent = transform;
        var effect_base = card_effect.GetComponent<CardEffectBase>();
        if (effect_base)
        {
            var level_up = effect_base as ICardLevelUp;
            if (level_up != null)
            {
                var evo_level = 0;
                var eff_level = level;
                OverrideLevelsBasedOnTalents(level_up, ref evo_level, ref eff_level);
                level_up.ComputeLevelValues(evo_level, eff_level);
            }
            effect_base.OnApply(gameObject);
        }

        OnEffectAdded(card_effect);

        // Turn Charges are tied into the turn system, so they require a reference to the combatant
        // it's attached to, if it's attached to the combatant itself.
        var turn_charge = card_effect.GetComponent<TurnCharge>();
        var combatant_targeting = card_effect.GetComponent<CombatantTargeting>();
        if(turn_charge != null && combatant_targeting != null && combatant_targeting.TargetMode == Targeting.ETargetMode.Self)
        {
            turn_charge.ChargeCombatant = this;
        }
    }

    /// <summary>
    /// Builds a permanent scaler from buff info: a DefenseDown at the standard weakness percentage
    /// when it is not a buff, otherwise a CombatantAttackUp at the info's percent for the level.
    /// For example, 20 percent gives a factor of 1.2. The info's modifier types limit which health
    /// changes it applies to.
    /// </summary>
    void AddPassiveBuff(PassiveBuffInfo buff_info, int level)
    {
        // Create the base game object with all the necessary components
        var buff_go = new GameObject();
        buff_go.AddComponent<CombatantTargeting>();

        HealthModificationScaler main_component = null;

        // Add the main scaler
        if (!buff_info.IsBuff)
        {
            main_component = buff_go.AddComponent<DefenseDown>();
            main_component.levelUpData = new LevelUpData();
            main_component.permanent = true;
            main_component.PercentageValue = SingletonConfig<CardManager>.Instance.StandardWeaknessPercentage;
            main_component.Factor = 1f + main_component.PercentageValue / 100f;
        }
        else
        {
            main_component = buff_go.AddComponent<CombatantAttackUp>();
            main_component.levelUpData = new LevelUpData();
            main_component.permanent = true;
            main_component.PercentageValue = buff_info.GetPercent(level);
            main_component.Factor = 1f + main_component.PercentageValue / 100f;
        }

        main_component.ModifierTypes = new List<string>();
        main_component.ModifierTypes.AddRange(buff_info.GetModifiers());

        buff_go.name = buff_info.ToString();
        buff_go.transform.parent = transform;

        // Clear up - we don't call OnEffectAdded() because buffs are usually all set up before
        // the UI is set up, and the code that adds icons in the UI will just take whatever's here currently.
    }

    /// <summary>
    /// Counts turns; on the first turn of a combatant that is not player controlled, the speed
    /// intro onboarding event is sent.
    /// </summary>
    public void NextTurn()
    {
        turn++;
        if (turn == 1 && !IsPlayerControlled())
        {
            OnboardingManager.Instance.SendEvent("SpeedIntro");
        }
    }

    /// <summary>
    /// An ArchetypeAbilityLimitBreak child takes precedence: its card is returned when the
    /// ability's level is 0 or more, and null when it is negative, without falling back. Only with
    /// no such child does Faction 1 use LimitBreakCardPrefab; any other case gives null.
    /// </summary>
    public GameObject GetLimitBreakCardPrefab()
    {
        ArchetypeAbilityLimitBreak limit_break = GetComponentInChildren<ArchetypeAbilityLimitBreak>();
        if (limit_break)
        {
            if (limit_break.Ability.Level >= 0)
            {
                return limit_break.Card.gameObject;
            }
        }

        else if (Faction == 1) // Limit break from archetype ability should always take precedence
        {
            return LimitBreakCardPrefab;
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the combatant's card state in a fixed order: deck, shuffle, weaknesses, immunities,
    /// weapons, removal of old cards, hand size, card UI setup, drawing and limit break card. The
    /// hand size is computed before drawing because each draw shrinks ActiveDeck.
    /// </summary>
    public void ResetCards(bool start = false)
    {
        if (Archetype)
        {
            InitialArchetypeLevel = Archetype.Level;
        }

        if (IsPlayerControlled())
        {
            // An onboarding deck override is used only when it returns at least one card for this
            // archetype; otherwise CardPrefabs is copied.
            var over = OnboardingManager.Instance.GetStep(typeof(IOverrideDeck)) as IOverrideDeck;
            if (over != null && over.GetPlayerDeck(Archetype).Count > 0)
            {
                _Deck = new List<GameObject>(over.GetPlayerDeck(Archetype));
            }
            else
            {
                _Deck = new List<GameObject>(CardPrefabs);
            }
        }
        else
        {
            // Enemies look up their position in the list returned by GetEnemies(0); if this
            // combatant is not in it, -1 is passed to the override.
            int enemy_faction_index = -1;
            var enemy_combatants = Game.Instance.GetEnemies(0);
            for (var i = 0; i < enemy_combatants.Count; ++i)
            {
                if (enemy_combatants[i] == this)
                {
                    enemy_faction_index = i;
                    break;
                }
            }
            var over = OnboardingManager.Instance.GetStep(typeof(IOverrideDeck)) as IOverrideDeck;            
            if (over != null && over.GetEnemyDeck(enemy_faction_index).Count > 0)
            {
                _Deck = new List<GameObject>(over.GetEnemyDeck(enemy_faction_index));
            }
            else
            {
                _Deck = new List<GameObject>(CardPrefabs);
            }
        }

        // Shuffle in the intro sequence.  We don't do this when we're fighting
        // the first monster so this forces the player to use 'Thump'.
        if ((IsPlayerControlled() &&
                !OnboardingManager.Instance.HasCompleted("ShuffleCards")) ||
            (!IsPlayerControlled() &&
                !OnboardingManager.Instance.HasCompleted("FixEnemyCardOrder")))
        {
            // Don't shuffle
        }
        else
        {
            // Shuffles by sorting on random keys; a new generator is made per call.
            System.Random rnd = new System.Random();
            _Deck = _Deck.OrderBy(x => rnd.Next()).ToList();
        }

        // Weaknesses go in before any card is created, so cards can see the combatant's weakness
        // effects.
        AddWeaknesses(WeakAgainstElements);

        if (this.Archetype == null)
        {
            AddMonsterImmunities();
        }

        // Weapons are created from _Deck before cards are drawn, so every draw can find its
        // weapon.
        CreateWeapons();

        // Card children from an earlier hand are destroyed so only the new hand remains; Unity
        // destroys them at the end of the frame.
        foreach (Transform child in this.transform)
        {
            if (child.GetComponent<Card>() != null)
            {
                Destroy(child.gameObject);
            }
        }

        ComputeHandSize();

        if (CardUI)
        {
            // The card UI is set up only for members of the player team.
            var member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(this);
            if (member != null)
            {
                CardUI.SetUpUI(member);
            }
        }

        for (var i = 0; i < HandSize; ++i)
        {
            TakeCardFromDeck();
        }

        // The limit break card is created outside the HandSize draws, which is why ComputeHandSize
        // can reserve a slot for it.
        CreateLimitBreakCard();
    }

    /// <summary>
    /// Draws until the number of inactive, non-limit-break cards reaches HandSize or the deck runs
    /// out. For example, with HandSize 4 and 2 such cards it draws twice, recounting children after
    /// each draw.
    /// </summary>
    public void RefillHand()
    {
        while (ActiveDeck.Count > 0)
        {
            int my_card_count = 0;
            Card[] card_components = GetComponentsInChildren<Card>();
            for (int i = 0; i < card_components.Length; ++i)
            {
                if (card_components[i].CurrentState == Card.ECardState.Inactive
                    && !card_components[i].LimitBreak)
                {
                    my_card_count++;
                }
            }

            if (my_card_count >= HandSize)
                break;

            TakeCardFromDeck();
        }
    }

    public int HandSize { get; set; }

    /// <summary>
    /// Hand size is the smaller of the deck size and CardsInHand, less one when there is a limit
    /// break card or an active archetype ability and the deck can fill CardsInHand. For example, a
    /// 10-card deck with CardsInHand 5 and a limit break gives 4, while a 4-card deck gives 4.
    /// </summary>
    public void ComputeHandSize()
    {
        var deck_card_count = ActiveDeck.Count;
        var hand_size = Mathf.Min(deck_card_count, CardsInHand);

        ArchetypeAbility equipped_ability = null;

        if (this.Archetype != null)
        {
            // The last active-type ability found wins, but only whether one exists matters below.
            var abilities = this.Archetype.GetComponentsInChildren<ArchetypeAbility>();
            foreach (var ability in abilities)
            {
                if (ability.abilityType == ArchetypeAbility.AbilityType.Active)
                {
                    equipped_ability = ability;
                }
            }
        }

        if (GetLimitBreakCardPrefab() != null || equipped_ability != null)
        {
            if (deck_card_count >= CardsInHand)
            {
                hand_size--;
            }
        }

        HandSize = hand_size;
    }

    /// <summary>
    /// Creates the limit break card through CreateAndSetUpCard, sets its level from the limit break
    /// ability or the initial archetype level, and computes level values for its own and nested
    /// level-up components. Nothing happens when GetLimitBreakCardPrefab returns null.
    /// </summary>
    public void CreateLimitBreakCard()
    {
        if (GetLimitBreakCardPrefab() != null)
        {
            GameObject limit_break_card = CreateAndSetUpCard(GetLimitBreakCardPrefab());
            if (limit_break_card)
            {
                LimitBreakCard = limit_break_card.GetComponent<Card>();

                ArchetypeAbilityLimitBreak limit_break = GetComponentInChildren<ArchetypeAbilityLimitBreak>();
                if (limit_break)
                {
                    LimitBreakCard.Level = limit_break.Ability.Level;
                }
                else if (Archetype)
                {
                    LimitBreakCard.Level = InitialArchetypeLevel;
                }

                var card_level_ups = LimitBreakCard.GetComponents(typeof(ICardLevelUp));
                foreach (ICardLevelUp card_level_up in card_level_ups)
                {
                    // A DamageCharge on an archetype's card uses the card's evolution level with
                    // the initial archetype level; other components use evolution -1 and the card
                    // level, adjusted by talents.
                    if (card_level_up as DamageCharge != null && Archetype)
                    {
                        card_level_up.ComputeLevelValues(LimitBreakCard.EvolutionLevel, InitialArchetypeLevel);
                    }
                    else
                    {
                        int evo_level = -1;
                        int eff_level = LimitBreakCard.Level;

                        var target_charge = card_level_up as Charge;
                        if (target_charge != null)
                        {
                            // Charge-duration modifiers already on this combatant lengthen
                            // matching charges; for example a Value of 2 turns an EndValue of 5
                            // into 7.
                            List<ModifyChargeDuration> modifiers = GetActiveEffectsOfType<ModifyChargeDuration>(false);
                            for (int i = 0; i < modifiers.Count; ++i)
                            {
                                if (modifiers[i].Match(LimitBreakCard))
                                {
                                    target_charge.EndValue += modifiers[i].Value;
                                }
                            }
                        }
                        
                        OverrideLevelsBasedOnTalents(card_level_up, ref evo_level, ref eff_level);
                        card_level_up.ComputeLevelValues(evo_level, eff_level);
                    }
                }
                // Refresh nested card components
                var effects = LimitBreakCard.GetComponentsInChildren(typeof(ICardLevelUp), true);
                for (int i = 0; i < effects.Length; ++i)
                {
                    var card_level_up = effects[i] as ICardLevelUp;
                    int evo_level = -1;
                    int eff_level = LimitBreakCard.Level;

                    OverrideLevelsBasedOnTalents(card_level_up, ref evo_level, ref eff_level);
                    card_level_up.ComputeLevelValues(evo_level, eff_level);
                }
                

                if (CardUI)
                {
                    // The second argument marks this as the limit break card for the card UI.
                    CardUI.CreateCard(LimitBreakCard, true);
                }
            }
        }
    }

    /// <summary>
    /// Returns the instance created for this weapon prefab, or null with an error when it was not
    /// collected by CreateWeapons; a null prefab returns null silently.
    /// </summary>
    public GameObject GetWeapon(GameObject prefab)
    {
        if (prefab)
        {
            if (WeaponDictionary.ContainsKey(prefab))
            {
                return WeaponDictionary[prefab];
            }
            else
            {
                Debug.LogError(string.Format("Weapon prefab {0} not found for {1} :/", prefab, this));
            }
        }

        return null;
    }

    /// <summary>
    /// Collects each weapon prefab named by deck cards, the limit break card and play-card
    /// abilities, instantiates one copy per prefab, groups the copies by weapon class and hands
    /// them to the performer. Duplicates collapse in the set, so many cards sharing a weapon share
    /// one instance.
    /// </summary>
    public void CreateWeapons()
    {
        // Count how many different weapon types we'll need over all of our deck cards
        HashSet<GameObject> WeaponPrefabHashSet = new HashSet<GameObject>();

        // Only _Deck is scanned here; null entries are skipped.
        foreach (GameObject card_prefab in _Deck)
        {
            if (card_prefab == null) continue;
            var card_component = card_prefab.GetComponent<Card>();
            if (card_component && card_component.onDemandWeaponPrefab.GetReference())
            {
                WeaponPrefabHashSet.Add(card_component.onDemandWeaponPrefab.GetReference());
            }
        }

        if (GetLimitBreakCardPrefab())
        {
            var limit_break = GetLimitBreakCardPrefab().GetComponent<Card>();
            if (limit_break && limit_break.onDemandWeaponPrefab.GetReference())
            {
                WeaponPrefabHashSet.Add(limit_break.onDemandWeaponPrefab.GetReference());
            }
        }

        // Find any play-card passive abilities that use weapons
        ArchetypeAbilityPlayCard[] play_card_abilities = GetComponentsInChildren<ArchetypeAbilityPlayCard>();
        foreach(var play_card in play_card_abilities)
        {
            if (play_card.Card && play_card.Card.onDemandWeaponPrefab.GetReference())
            {
                WeaponPrefabHashSet.Add(play_card.Card.onDemandWeaponPrefab.GetReference());
            }
        }


        // Now let's build our dictionary and create our weapons
        WeaponDictionary = new Dictionary<GameObject, GameObject>();

        // Create an instance of each type of weapon required for this deck
        foreach (GameObject WeaponPrefab in WeaponPrefabHashSet)
        {
            GameObject PrefabToUse = WeaponPrefab;

            // Does this combatant have a substitute for the weapon which they use?
            if (Archetype)
            {
                // An archetype can swap each weapon; the scale is written on the replacement
                // prefab before instantiation so the new instance carries it.
                PrefabToUse = Archetype.GetReplacementWeapon(WeaponPrefab);

                var replacement_weapon_attacher = PrefabToUse.GetComponent<WeaponAttacher>();

                if (replacement_weapon_attacher)
                {
                    replacement_weapon_attacher.ScaleModifier = Archetype.GetWeaponScale(WeaponPrefab);
                }
            }

            // Then create an instance and add to dictionary
            WeaponDictionary.Add(WeaponPrefab, GameObject.Instantiate(PrefabToUse));
        }

        // Classify them by type
        Dictionary<WeaponClass, List<WeaponAttacher>> WeaponsByType = new Dictionary<WeaponClass, List<WeaponAttacher>>();
        // Instances without a WeaponAttacher are kept in the dictionary but not passed to the
        // performer.
        foreach (GameObject WeaponKey in WeaponDictionary.Keys)
        {
            var WeaponAttacher = WeaponDictionary[WeaponKey].GetComponent<WeaponAttacher>();
            if (WeaponAttacher)
            {
                if (WeaponsByType.ContainsKey(WeaponAttacher.WeaponType))
                {
                    WeaponsByType[WeaponAttacher.WeaponType].Add(WeaponAttacher);
                }
                else
                {
                    List<WeaponAttacher> attachers = new List<WeaponAttacher>();
                    attachers.Add(WeaponAttacher);
                    WeaponsByType[WeaponAttacher.WeaponType] = attachers;
                }
            }
        }

        // Want to equip up the one we will most likely use first
        this.Performer.AttachWeapons(WeaponsByType);
    }

    /// <summary>
    /// Logs deck, hand (inactive cards) and played cards (all other states) for faction 0 only; the
    /// hand list can include an inactive limit break card.
    /// </summary>
    public void PrintCardState(string title)
    {
        if (Faction != 0)
            return;

        string card_state = title + "\n";
        card_state += Title + "Deck:\n";
        for (int i = 0; i < ActiveDeck.Count; ++i)
        {
            card_state += ((string.Format("({0}) {1}  ", i, ActiveDeck[i].GetComponent<Card>().Title)));
        }
        card_state += "\nHand:\n";

        var cards = GetComponentsInChildren<Card>().ToList();
        cards.RemoveAll((x) => x.CurrentState != Card.ECardState.Inactive);

        for (int i = 0; i < cards.Count; ++i)
        {
            card_state += ((string.Format("({0}) {1}  ", i, cards[i].GetComponent<Card>().Title)));
        }
        card_state += "\nPlayed:\n";

        var card_components = GetComponentsInChildren<Card>().ToList();
        card_components.RemoveAll((x) => x.CurrentState == Card.ECardState.Inactive);
        for (int i = 0; i < card_components.Count; ++i)
        {
            card_state += ((string.Format("({0}) {1}  ", i, card_components[i].GetComponent<Card>().Title)));
        }

        Debug.Log(card_state);
    }

    /// <summary>
    /// Draws a random deck entry, or always the first one while the onboarding steps that fix card
    /// order are incomplete, removes it from ActiveDeck and creates the card. Only then does the
    /// card UI, if any, get the card.
    /// </summary>
    public void TakeCardFromDeck()
    {
        if (ActiveDeck.Count > 0)
        {
            var deck_index = UnityEngine.Random.Range(0, this.ActiveDeck.Count);

            // override the deck index to the first card if the player is currently in the FirstDungeon
            // un-shuffled deck
            if (IsPlayerControlled() && !OnboardingManager.Instance.HasCompleted("ShuffleCards"))
            {
                deck_index = 0;
            }
            if (!IsPlayerControlled() && !OnboardingManager.Instance.HasCompleted("FixEnemyCardOrder"))
            {
                deck_index = 0;
            }

            var prefab = ActiveDeck[deck_index];
            ActiveDeck.RemoveAt(deck_index);
            var card_go = CreateAndSetUpCard(prefab);
            if (CardUI && card_go != null)
            {
                var card = card_go.GetComponent<Card>();
                if (card)
                {
                    if(IsPlayerControlled())
                    {
                        // With an onboarding deck override, the drawn card's level is copied from
                        // any CardPrefabs entry with the same Id, the last match winning.
                        var over = OnboardingManager.Instance.GetStep(typeof(IOverrideDeck)) as IOverrideDeck;
                        if (over != null && over.GetPlayerDeck(Archetype).Count > 0 && card)
                        {
                            // find level for card from prefabs
                            foreach(var card_prefab in CardPrefabs)
                            {
                                var card_comps = card_prefab.GetComponent<Card>();
                                if(card_comps  && card_comps.Id == card.Id)
                                {
                                    card.Level = card_comps.Level;
                                }
                            }
                        }

                        // now if there is something to override the whole card via the card UI, do that
                        var over_2 = OnboardingManager.Instance.GetStep(typeof(IOverrideCard)) as IOverrideCard;
                        if (over_2 != null && card_go != null)
                        {
                            over_2.OverrideCard(card_go.GetComponent<Card>());
                        }
                    }
                    CardUI.CreateCard(card);
                }                
            }
        }
        else
        {
            // Reached when drawing from an empty ActiveDeck; nothing is created.
            Debug.LogError("Deck is empty - how'd that happen?!");
        }
    }

    /// <summary>
    /// Puts a non-limit-break card in play back into the hand as a fresh card while keeping its
    /// charge progress and perk state, then destroys the old card. Ability cards are only
    /// destroyed. Does nothing without a card in play or for a limit break.
    /// </summary>
    public void ReturnInPlayCardToHand()
    {
        if (CardInPlay && !CardInPlay.LimitBreak)
        {
            // Go back to idle
            if (this.Performer)
            {
                this.Performer.SheatheAllWeapons(WeaponClass.Shield);
                this.Performer.TerminateAction();
            }

            if (!CardInPlay.AbilityCard)
            {

                // Records which perk activators had perked up, so the new card can be forced to
                // match.
                var perk_activators = new HashSet<PerkActivator>();
                var in_play_perks = CardInPlay.GetComponents<PerkActivator>();
                foreach (PerkActivator perk in in_play_perks)
                {
                    if (perk.PerkedUp) perk_activators.Add(perk);
                }


                // Clear out old card
                for (int i = ActiveDeck.Count - 1; i >= 0; --i)
                {
                    // The last copy of the card's prefab, added when the card was discarded, is
                    // removed from the deck, since the card comes back as a hand card instead.
                    if (ActiveDeck[i] == this.CardInPlay.Prefab)
                    {
                        ActiveDeck.RemoveAt(i);
                        break;
                    }
                }

                // The new card comes from the same prefab, so CreateAndSetUpCard rolls its perks
                // again before they are forced below.
                var card_go = CreateAndSetUpCard(CardInPlay.Prefab);
                // Progress carried over is the current notch count plus any earlier credit;
                // credits are stored as negative DirectedNotches, so a current value of 3 with an
                // earlier credit of -2 gives 5.
                var notches = (int)this.NotchCharge.ChargeCounter.CurrentValue;

                var credit_speed_ups = CardInPlay.GetComponentsInChildren<CardSpeedUp>();

                foreach(var credit_speed_up in credit_speed_ups)
                {
                    if(credit_speed_up.gameObject.name == "ChargeCredit")
                    {
                        notches += -credit_speed_up.DirectedNotches;
                    }
                }

                // Speed-up effects spawned by the old card's perks are finished and destroyed so
                // they do not outlive the card.
                if (CardInPlay && CardInPlay.Sequencer)
                {
                    var active_cards = CardInPlay.Sequencer.GetSpawnedEffects();
                    for (var i = active_cards.Count - 1; i >=0 ; --i)
                    {
                        var effect = active_cards[i];
                        if (effect != null)
                        {
                            var target = effect.GetComponent<Perk>();
                            if (target)
                            {
                                var speed_up = effect.GetComponent<CombatantSpeedUp>();
                                if (speed_up)
                                {
                                    speed_up.OnFinished();
                                    Destroy(speed_up.gameObject);
                                }
                            }
                        }
                    }
                }

                var new_card = card_go.GetComponent<Card>();
                if (new_card)
                {
                    // The carried progress becomes a permanent ChargeCredit speed-up on the new
                    // card, stored negative; in the example above it gets DirectedNotches -5.
                    if (notches != 0)
                    {
                        var notch_go = new GameObject("ChargeCredit");
                        var card_targeting = notch_go.AddComponent<CardTargeting>();
                        var charge_credit = notch_go.AddComponent<CardSpeedUp>();
                        charge_credit.UseNotches = true;
                        charge_credit.DirectedNotches = -notches;
                        charge_credit.permanent = true;
                        notch_go.transform.SetParent(card_go.transform);
                        new_card.OnEffectAdded(notch_go);
                    }

                    if (CardUI && card_go != null)
                    {
                        CardUI.CreateCard(new_card, false);
                    }
                }
                var new_perks = card_go.GetComponents<PerkActivator>();
                // Perk activators are paired by index, so this relies on the new card having them
                // in the same order as the old one.
                for (int i = 0; i < new_perks.Length && i < in_play_perks.Length; ++i)
                {
                    if (perk_activators.Contains(in_play_perks[i]))
                    {
                        new_perks[i].ForcePerk(false);
                    }
                }
            }

            Destroy(CardInPlay.gameObject);
            CardInPlay = null;
        }
    }

    /// <summary>
    /// Instantiates a card from a prefab and prepares it for play: copies the weapon reference,
    /// strips onboarding-only parts, sets owner and levels, rolls perks, parents it here, resets
    /// targeting, runs OnCreated on its effects and applies card of the week tags.
    /// </summary>
    public GameObject CreateAndSetUpCard(GameObject prefab)
    {
        if (prefab == null)
        {
            Debug.LogError(this.name + " has a null card in their card list.");
        }

        GameObject card_go = GameObject.Instantiate(prefab);
        card_go.GetComponent<Card>().onDemandWeaponPrefab.SetReference(prefab.GetComponent<Card>().onDemandWeaponPrefab.GetReference());

        // Before the first dungeon is completed, PreventCharging and Interrupt objects are
        // destroyed on every card.
        if (!OnboardingManager.Instance.HasCompleted("FirstDungeon"))
        {
            // Strip out charge modifiers on the first dungeon or they make level 0/1 unplayable
            var prevents = card_go.GetComponentsInChildren<PreventCharging>(true);
            foreach (var prevent in prevents)
            {
                Destroy(prevent.gameObject);
            }

            // Strip out interruptions
            var interrupts = card_go.GetComponentsInChildren<Interrupt>(true);
            foreach (var interrupt in interrupts)
            {
                Destroy(interrupt.gameObject);
            }
        }

        var card = card_go.GetComponent<Card>();

        if (card)
        {
            card.Prefab = prefab;
            card.Owner = this;
            card.ParentEffectTarget = this;

            // An NPCLevel sets the card level, and an override deck level replaces it when
            // present.
            if (GetComponent<NPCLevel>() != null)
            {
                card.Level = GetComponent<NPCLevel>().Level;
            }

            if (_OverrideDeck != null)
            {
                card.Level = _OverrideDeckLevel;
            }

            // Limit break cards have no evolution
            bool no_evo = card.LimitBreak;

            if (!no_evo)
            {
                // Update card data to reflect any talents we've learned
                var card_level_ups = card.GetComponents(typeof(ICardLevelUp));
                // Talent adjustments apply to the card's own level-up components, using its
                // evolution and card level.
                foreach (ICardLevelUp card_level_up in card_level_ups)
                {
                    var evo_level = card.EvolutionLevel;
                    var eff_level = card.Level;
                    OverrideLevelsBasedOnTalents(card_level_up, ref evo_level, ref eff_level);
                    card_level_up.ComputeLevelValues(evo_level, eff_level);
                }
            }
        }

        // If the current step wants to override whether the perk is active, check that here
        var modify_perk = OnboardingManager.Instance.GetStep(typeof(IModifyPlayerCapabilities)) as IModifyPlayerCapabilities;
        // Perks roll unless the current onboarding step forbids them; a PerkRandomiser takes over
        // from the card's individual PerkActivators.
        if (modify_perk == null || modify_perk.CanPerk())
        {
            PerkRandomiser prand = card_go.GetComponent<PerkRandomiser>();
            if (prand)
            {
                var evo_level = card.EvolutionLevel;
                var eff_level = card.Level;
                OverrideLevelsBasedOnTalents(prand, ref evo_level, ref eff_level);
                prand.ComputeLevelValues(evo_level, eff_level);
                prand.PerkUp();
            }
            else
            {
                var perks = card_go.GetComponents<PerkActivator>();
                foreach (PerkActivator perk in perks)
                {
                    perk.PerkUp(this);
                    // Each activator that perked up fires the OnPerk trigger, so a card with two
                    // perked activators fires it twice.
                    if(perk.PerkedUp && card.Sequencer)
                    {
                        card.Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnPerk);
                    }
                }
            }
        }

        // Parenting comes before the targeting reset and OnCreated calls, so those run with the
        // card already under this combatant.
        card_go.transform.parent = transform;

        // Refresh the Targeting to create the lines of action
        foreach (Transform child in card_go.transform)
        {
            if (child.GetComponent<Targeting>() != null)
            {
                child.gameObject.SetActive(true); // Reset gameObject
                child.gameObject.SetActive(false);
            }
        }

        // Deal with card of the week
        ArenaWeek week = Arena.Instance.CurrentWeek;

        var effects = card_go.GetComponentsInChildren<CardEffectBase>(true);
        foreach (var e in effects)
        {
            e.OnCreated(this, card_go.GetComponent<CardSequencer>(), null);
            // During an arena week, health modifiers and shields on the card of the week get the
            // CARD_OTW modifier type once, so scalers keyed to that type apply to them.
            if (Arena.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode) && week != null && week.IsCardOfTheWeek(card_go.GetComponent<Card>()))
            {
                HealthModifier modifier = e as HealthModifier;
                if (modifier != null)
                {
                    if (!modifier.ModifierTypes.Contains("CARD_OTW"))
                    {
                        modifier.ModifierTypes.Add("CARD_OTW");
                    }
                }
                Shield shield = e as Shield;
                if (shield != null)
                {
                    if (!shield.ModifierTypes.Contains("CARD_OTW"))
                    {
                        shield.ModifierTypes.Add("CARD_OTW");
                    }
                }
            }
        }

        List<Targeting> targets = card.GetEffectsToCast<Targeting>();
        foreach (Targeting target in targets)
        {
            // Every targeting effect the card will cast uses this combatant as caster.
            target.Caster = this;
        }

        if (Arena.Instance.IsValidGameMode(Singleton<DungeonFlow>.Instance.GameMode) && week !=null && week.IsCardOfTheWeek(card_go.GetComponent<Card>()))
        {
            // Also add it to the card itself
            Tags tags = card_go.GetComponent<Tags>();
            if (tags != null)
            {
                if (!tags.Names.Contains("CARD_OTW"))
                {
                    tags.Names.Add("CARD_OTW");
                }
            }
        }

        return card_go;
    }

    /// <summary>
    /// Adjusts the levels of one level-up component from talents. Only effects, charges and perk
    /// randomisers with an Archetype are considered: each TalentLevelUp on the same object that
    /// points at this component is matched against every archetype ability and then the archetype
    /// itself. The first match replaces effect_level, later matches add to it; for example, desired
    /// levels 2 then 1 give 3.
    /// </summary>
    public void OverrideLevelsBasedOnTalents(ICardLevelUp level_up, ref int evo_level, ref int effect_level)
    {
        bool first = true;

        var effect = level_up as CardEffectBase;
        var charge = level_up as Charge;
        var perk_randomiser = level_up as PerkRandomiser;

        if (Archetype)
        {
            if (effect || charge || perk_randomiser)
            {
                TalentLevelUp[] level_ups = null;
                if(effect)
                {
                    level_ups = effect.GetComponents<TalentLevelUp>();
                }
                else if (charge)
                {
                    level_ups = charge.GetComponents<TalentLevelUp>();
                }
                else if (perk_randomiser)
                {
                    level_ups = perk_randomiser.GetComponents<TalentLevelUp>();
                }

                if (level_ups != null)
                {
                    var equipped_abilities = Archetype.Abilities;
                    for (var i = 0; i < level_ups.Length; ++i)
                    {
                        TalentLevelUp talent_level_up = null;
                        if (effect != null && level_ups[i].effectToLevelUp == effect)
                        {
                            talent_level_up = level_ups[i];
                        }
                        else if (charge != null && level_ups[i].chargeToLevelUp == charge)
                        {
                            talent_level_up = level_ups[i];
                        }
                        else if (perk_randomiser != null && level_ups[i].randomiserToLevelUp == perk_randomiser)
                        {
                            talent_level_up = level_ups[i];
                        }

                        if (talent_level_up)
                        {
                            for (int j = 0; j < equipped_abilities.Count; ++j)
                            {
                                if (talent_level_up.Match(equipped_abilities[j]))
                                {
                                    // An evolution level of -1 stays -1; any other value becomes 0
                                    // once a talent matches.
                                    evo_level = evo_level != -1 ? 0 : -1;

                                    int desired_level = talent_level_up.GetDesiredLevel(equipped_abilities[j]);
                                    effect_level = first ? desired_level : effect_level + desired_level;
                                    first = false;

                                    // 0-indexed this can return -1 indicating not found so set false in this case,
                                    // true in all
                                    talent_level_up.IsActive = effect_level >= 0;
                                }
                            }

                            if (talent_level_up.Match(Archetype))
                            {
                                evo_level = evo_level != -1 ? 0 : -1;

                                int desired_level = talent_level_up.GetDesiredLevel(Archetype);
                                effect_level = first ? desired_level : effect_level + desired_level;
                                first = false;
                                talent_level_up.IsActive = effect_level >= 0;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds the card's own turn speed modifiers to a positive notch count and clamps at 0; for
    /// example 3 with a combined -5 gives 0. Zero or negative input is returned unchanged.
    /// </summary>
    public int GetModifiedNotches(int charge_notches, Card card)
    {
        if (charge_notches > 0)
        {
            // Only look for modifiers on this card
            List<TurnSpeedModifier> modifiers = card.GetActiveEffectsOfType<TurnSpeedModifier>(true);
            charge_notches += TurnSpeedModifier.GetCombinedNotches(modifiers);
            charge_notches = Mathf.Max(0, charge_notches);
        }

        return charge_notches;
    }

    /// <summary>
    /// Plays the card and returns its prefab to the deck.
    /// </summary>
    public void UseCard(Card c)
    {
        UseCard(c, true);
    }

    /// <summary>
    /// Puts the card in play and runs the play steps in order: action link, talent levels, OnCast,
    /// notch charge reset, notifications and UI, usage charges, tag callbacks, the optional
    /// discard, and finally OnCardUsed calls on the card's targeting effects and activators.
    /// </summary>
    public void UseCard(Card c, bool allow_discard)
    {
        CardInPlay = c;

        if (this.Performer)
        {
            ActionBase action = c.GetComponent<ActionBase>();

            if (action)
            {
                c.ActionInstance = action;
                c.ActionInstance.Card = c;
            }
        }

        // Update Card data to reflect any talents we've learned
        List<Targeting> targets = c.GetEffectsToCast<Targeting>();
        foreach (Targeting target in targets)
        {
            var level_ups = target.GetComponents(typeof(ICardLevelUp));
            foreach (Component level_up in level_ups)
            {
                var card_level_up = level_up as ICardLevelUp;
                if (card_level_up != null)
                {
                    // Limit break cards use evolution level -1, which talents keep at -1.
                    int evo_level = c.LimitBreak ? -1 : c.EvolutionLevel;
                    int effect_level = c.Level;
                    OverrideLevelsBasedOnTalents(card_level_up, ref evo_level, ref effect_level);
                    card_level_up.ComputeLevelValues(evo_level, effect_level);
                }
            }
        }

        c.OnCast();

        // The notch counter restarts from 0 and must reach the card's modified notch count before
        // the next action; the action debugger caps it at 1.
        if (this.NotchCharge)
        {
            this.NotchCharge.Value = 0;
            int notches = GetModifiedNotches(c.GetChargeNotches(), c);

            // if we're in Upkeep mode, make sure them return to their idle animation ASAP
            if (ActionDebugger.IsActive() && notches > 1)
            {
                notches = 1;
            }

            this.NotchCharge.ChargeCounter.EndValue = notches;
        }

        Game.Instance.gameObject.SendMessage("OnCombatantPlayed", this);

        if (IsPlayerControlled())
        {
            if (c.LimitBreak)
            {
                OnboardingManager.Instance.SendEvent("TraitCardPlayed");
            }
            else
            {
                OnboardingManager.Instance.SendEvent("CardPlayed");
                Analytics.OnHeroCastCard(Archetype, c);
            }
        }

        if (UI != null)
        {
            UI.SetCardInPlay(c);
        }

        // CardInPlay is already this card, so when it is a limit break the loop stops at once and
        // no card gains a usage charge; otherwise every card child gains 1.
        foreach (Card card in this.GetComponentsInChildren<Card>())
        {
            Card limit_break = GetActiveLimitBreak();
            if (limit_break)
            {
                break;
            }

            CardUsageCharge usage_charge = card.GetComponent<CardUsageCharge>();
            if (usage_charge != null)
            {
                usage_charge.AddCharge(1f);
            }
        }
        
        //tags update
        Tags card_tags = c.GetComponent<Tags>();
        // Active effects with a usage charge get the played card's tag names.
        if (card_tags)
        {
            List<GameObject> active_effects = GetActiveEffects();
            for (int i = 0; i < active_effects.Count; ++i)
            {
                var us = active_effects[i].GetComponent<CardUsageCharge>();
                if (us)
                {
                    us.OnCardUsed(card_tags.Names);
                }
            }
        }

        // Discarding here returns the prefab to the deck while the card is still in play;
        // ReturnInPlayCardToHand removes that entry again if the play is undone.
        if (allow_discard)
        {
            DiscardCard(c);
        }

        foreach(Targeting target in targets)
        {
            var card_effect_base = target.GetComponent<CardEffectBase>();
            if (card_effect_base)
            {
                card_effect_base.OnCardUsed();
            }
        }

        var activate_on_card_used = c.GetActiveEffectsOfType<ActivateOnCardUsed>();
        foreach (var activator in activate_on_card_used)
        {
            activator.OnCardUsed();
        }
    }

    /// <summary>
    /// Removes the card from the UI; a limit break card is replaced at once by a new one, and any
    /// other card's prefab goes to the end of ActiveDeck.
    /// </summary>
    public void DiscardCard(Card c)
    {
        if (CardUI)
        {
            CardUI.RemoveCard(c);
        }

        if (c.LimitBreak)
        {
            CreateLimitBreakCard();
        }
        else
        {
            ActiveDeck.Add(c.Prefab);
        }
    }

    /// <summary>
    /// Asks the card in play to act and reports it to the brag manager: player-controlled
    /// combatants for non-limit-break cards, others only when they are on the player team.
    /// </summary>
    public void PerformCardAction()
    {
        if (CardInPlay)
        {
            CardInPlay.PerformCardAction();
            if (IsPlayerControlled())
            {
                if (!CardInPlay.LimitBreak) // Player doesn't get brag for playing limit breaks
                {
                    BragManager.Instance.OnCardUsed(CardInPlay);
                }
            }
            else
            {
                CombatTeamMember member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(this);
                if(member != null)
                {
                    BragManager.Instance.OnCardUsed(CardInPlay);
                }
            }
        }
    }

    public bool LastCardPlayedWasLimitBreak { get; set; }

    /// <summary>
    /// Ends the current play: active effects are told, the card moves to the waiting list, all
    /// combatant UIs show, the limit break's charge restarts from 0 when a limit break was played,
    /// and queued reactable events are dispatched. A card other than CardInPlay only logs an error.
    /// </summary>
    public void WaitForCardToFinish(Card card)
    {
        if (card != CardInPlay)
        {
            Debug.LogError("Card asked to wait for finished but isnt in play!");
        }
        else
        {
            var effects = GetActiveEffectsOfType<CardEffectBase>();

            for(var i = 0; i < effects.Count; ++i)
            {
                effects[i].OnCardFinished(card);
            }

            CardInPlay = null;
            CardsWaitingToFinish.Add(card);
            foreach (var combatant in Game.Instance.Combatants)
            {
                combatant.UI.SetTrigger("Show");
            }
            LastCardPlayedWasLimitBreak = card.LimitBreak;

            if (card.LimitBreak && LimitBreakCard)
            {
                var time_charge = LimitBreakCard.GetComponent<Charge>();
                if (time_charge)
                {
                    time_charge.Value = 0;
                }
            }

            Game.Instance.GameManager.DispatchReactableEventsToAbilities();
        }
    }

    /// <summary>
    /// Per-frame polling; order matters because later checks read state that earlier steps update,
    /// such as CardInPlay after the readiness check.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        // Weakness sets recomputed in the effect callbacks are published here, one frame later.
        if (NewAppliedElementalWeaknesses != null)
        {
            AppliedElementalWeaknesses = NewAppliedElementalWeaknesses;

            NewAppliedElementalWeaknesses = null;
        }

        // Keeps list of cards to remove from the deck once they
        // have played their intro animation, otherwise the removal
        // triggers an animation on the hand + deck which looks
        // scrappy.

        for (int i = CardsWaitingToFinish.Count - 1; i >= 0; --i)
        {
            // Destroyed cards read as null in Unity, which is how finished cards leave the waiting
            // list.
            if (CardsWaitingToFinish[i] == null)
            {
                CardsWaitingToFinish.RemoveAt(i);
            }
        }

        // Check to see if we exited the action state
        if (Game.Instance.IsCombatantPerformingAction(this))
        {
            bool is_performing_action = false;
            if (CardInPlay)
            {
                if (CardInPlay.IsActive())
                {
                    is_performing_action = true;
                }
                else
                {
                    Debug.Log(CardInPlay.name + " : " + CardInPlay.CurrentState);
                }
            }
            else if (this.Performer.IsTransforming())
            {
                is_performing_action = true;
            }

            if (!is_performing_action)
            {
                Game.Instance.gameObject.SendMessage("OnCombatantReady", this);

                if (UI)
                {
                    UI.SetCardInPlay(null);
                }
            }
        }

        // Deal with getting actions from player
        if (CardInPlay == null)
        {
            string message = string.Empty;
            // The dot count cycles 0 to 3 at two steps per second; for example 1.7 seconds gives
            // (int)3.4 % 4 = 3 dots.
            int x = (int)(Time.timeSinceLevelLoad * 2) % 4;
            for(int i = 0; i < x; ++i)
            {
                message += ".";
            }

            if (UI)
            {
                UI.SetCardInPlay(null);
                var prevents = GetActiveEffectsOfType<PreventCharging>(false);
                // A freeze's text replaces the thinking text when one is active.
                if (prevents.Count > 0 && prevents[0].Text != string.Empty)  // will almost never be more than 1 so deal simply with the [0]
                {
                    UI.ActionText.text = prevents[0].Text.Localise() + message;
                }
                else
                {
                    UI.ActionText.text = "HUD_THINKING".Localise() + message;
                }                
            }
        }

        // Work out whether or not we should have a TURN icon
        if (IsPlayerControlled())
        {
            // The turn item is added once when the player may play and removed when that stops.
            if (Game.Instance.IsCombatantReadyToPlayCard(this))
            {
                if (PlayerTurnInfo == null)
                {
                    PlayerTurnInfo = Game.Instance.InfoPanel.AddPlayerTurnInfo(this);
                }
            }
            else if (PlayerTurnInfo != null)
            {
                // RemoveItem destroys the turn item, so the reference reads as null from the next
                // frame and the item can be added again.
                Game.Instance.InfoPanel.RemoveItem(PlayerTurnInfo);
            }
        }

        // Keep charge bar up to date
        if (UI && UI.ChargeBar)
        {
            float value = Game.Instance.GameManager.GetCombatantCharge(this);
            UI.ChargeBar.fillAmount = value;

            // A full bar pulses its alpha as 0.5 + 0.5 sin(10t), between 0 and 1, while a card is
            // in play, and is fully transparent when none is.
            if (value >= 1)
            {
                var f = 0.5f + 0.5f * Mathf.Sin(Time.timeSinceLevelLoad * 10);
                if (CardInPlay == null)
                {
                    f = 0;
                }
                UI.ChargeBar.color = new Color(1, 1, 1, f);
            }
            else
            {
                UI.ChargeBar.color = Color.white;
            }
        }

        if (RefreshCardValues)
        {
            Card[] cards = GetComponentsInChildren<Card>();
            foreach (Card card in cards)
            {
                if (card.CardButton)
                {
                    card.CardButton.UpdateAppearance(true);
                }
            }
            RefreshCardValues = false;
        }

        // If we're ready to play a card, but are unable, then skip this
        // combatant's turn.
        if (Game.Instance.IsCombatantReadyToPlayCard(this))
        {
            // Counts inactive hand cards: disabled ones, limit break included, and non-limit-break
            // ones.
            var cards = GetComponentsInChildren<Card>().ToList();
            cards.RemoveAll((x) => x.CurrentState != Card.ECardState.Inactive);

            var disabled_cards = 0;
            var num_cards = 0;
            for (int i = 0; i < cards.Count; ++i)
            {
                if (cards[i].IsDisabled())
                {
                    ++disabled_cards;
                }

                if (!cards[i].LimitBreak)
                {
                    num_cards++;
                }
            }

            // Check limit break
            bool limit_break_ready = false;
            if (LimitBreakCard)
            {
                bool charging = false;
                float time_remaining = 0;
                int notches_remaining = 0;

                var limit_break_charge = GetLimitBreakCharge(ref charging, ref time_remaining, ref notches_remaining);
                if (charging && limit_break_charge >= 1f)
                {
                    limit_break_ready = true;
                }
            }

            // Passes the turn only when the hand holds HandSize normal cards, at least that many
            // cards are disabled and the limit break is not charged; for example 4 of 4 disabled
            // with an uncharged limit break passes.
            if (num_cards == HandSize && disabled_cards >= num_cards && !limit_break_ready)
            {
                Game.Instance.GameManager.OnCombatantPassed(this, false);
            }
        }
    }

    public void SetPlayerTurnInfoVisible(bool visible)
    {
        if (PlayerTurnInfo != null)
        {
            Game.Instance.InfoPanel.SetItemVisible(PlayerTurnInfo, visible);
        }
    }

    /// <summary>
    /// True only for player team members not on auto play.
    /// </summary>
    public bool IsPlayerControlled()
    {
        var member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember(this);
        if (member != null && !member.AutoPlay)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only lines shown forever are faded; shorter ones are left alone.
    /// </summary>
    public void ClearTargeting()
    {
        if (targetingLine && targetingLine.ShowForever)
        {
            targetingLine.FadeOut(0, 0);
        }
    }

    /// <summary>
    /// Draws a targeting line from this performer to the preview card's targets, or to the card in
    /// play's when no preview is given, adding splash targets; with no card, or when no target is
    /// found, it targets TargetCombatant. The line is friendly-coloured when TargetCombatant shares
    /// this faction. Nothing is drawn unless both performers exist.
    /// </summary>
    public void IndicateWhoYouAreTargeting(bool forever, Card preview_card)
    {
        // Clear out any old targeting
        if (targetingLine && targetingLine.ShowForever)
        {
            targetingLine.FadeOut(0, 0);
        }

        bool is_preview = preview_card != null;

        if (TargetCombatant && TargetCombatant.Performer && this.Performer)
        {
            if (preview_card == null)
            {
                if (CardInPlay)
                {
                    preview_card = CardInPlay;
                }
            }

            var go = GameObject.Instantiate(Game.Instance.TargetingLinePrefab);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.transform.position = this.Performer.transform.position;
            targetingLine = go.GetComponent<TargetingLine>();
            if (targetingLine)
            {
                // Targeting oneself shows only the reticule.
                targetingLine.JustReticule = TargetCombatant.Performer == this.Performer;

                if (preview_card)
                {
                    List<CombatantTargeting> targets = preview_card.GetEffectsToCast<CombatantTargeting>();

                    Targeting primary_effect = preview_card.GetPrimaryEffect();

                    if (targets.Count > 0 && primary_effect)
                    {
                        foreach (var target in targets)
                        {
                            target.Caster = this;
                        }

                        // Cached targets win over a fresh lookup so the line matches what the card
                        // will hit.
                        var initial_targets = primary_effect.GetCachedTargets() != null ?
                            primary_effect.GetCachedTargets() :
                            primary_effect.GetCombatantTargets();
                        var all_targets = new List<GameObject>();
                        all_targets.AddRange(initial_targets);

                        targetingLine.RandomTarget = false;
                        // A previewed random card with one target shows that target's whole
                        // faction, since any of them could be hit.
                        if (is_preview && primary_effect.IsRandom() && all_targets.Count == 1)
                        {
                            targetingLine.RandomTarget = true;
                            Combatant combatant = all_targets[0].GetComponent<Combatant>();
                            if (combatant)
                            {
                                var combats = Game.Instance.GetAllies(combatant.Faction);
                                foreach (var combat in combats)
                                {
                                    if (combat != combatant)
                                    {
                                        all_targets.Add(combat.gameObject);
                                    }
                                }
                            }
                        }

                        foreach (var combatant_component in all_targets)
                        {
                            if (combatant_component)
                            {
                                Combatant combatant = combatant_component.GetComponent<Combatant>();
                                if (combatant)
                                {
                                    targetingLine.AddTarget(combatant, false);
                                }
                            }
                        }

                        // Entries after the first are checked for splash; a perk-linked splash
                        // counts only when an activator controlling that perk has perked up.
                        for (int i = 1; i < targets.Count; ++i)
                        {
                            CombatantTargeting combatant_target = targets[i];
                            if (combatant_target.TargetMode == Targeting.ETargetMode.Splash)
                            {
                                var perk = combatant_target.GetComponent<Perk>();

                                if (perk != null)
                                {
                                    // check perk activators
                                    var perks = preview_card.GetComponents<PerkActivator>();
                                    var trigger = false;

                                    foreach (var perk_act in perks)
                                    {
                                        if (perk_act.ControlsPerk(perk) && perk_act.PerkedUp)
                                        {
                                            trigger = true;
                                        }

                                    }

                                    if (trigger == false)
                                        continue;
                                }

                                var targets_to_use = combatant_target.GetCachedTargets() != null
                                    ? combatant_target.GetCachedTargets()
                                    : combatant_target.GetCombatantTargets();



                                foreach (var combatant_target_component in targets_to_use)
                                {
                                    if (combatant_target_component)
                                    {
                                        Combatant combatant = combatant_target_component.GetComponent<Combatant>();
                                        if (combatant)
                                        {
                                            targetingLine.AddTarget(combatant, true);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (!targetingLine.HasTarget())
                    {
                        targetingLine.AddTarget(TargetCombatant);
                    }
                }
               
                targetingLine.ShowForever = forever;
                targetingLine.BaseTargetColor = Faction == TargetCombatant.Faction ?
                    targetingLine.FriendlyTargetColor : targetingLine.EnemyTargetColor;
            }
        }
    }

    /// <summary>
    /// Destroys the current shield if any and always clears the reference.
    /// </summary>
    public void ShutdownShieldEffect()
    {
        if (CurrentShield)
        {
            CurrentShield.DestroyShield();
        }

        CurrentShield = null;
    }

    public bool IsTaunting { get; set; }

    /// <summary>
    /// Updates combatant state from a newly added effect, component by component: shields, taunts,
    /// turn speed, freezes, max health, visuals and elemental weaknesses. Card values are always
    /// marked for refresh.
    /// </summary>
    public override void OnEffectAdded(GameObject effect)
    {
        base.OnEffectAdded(effect);

        Shield shield = effect.GetComponent<Shield>();
        if (shield)
        {
            // Only one shield is active: a new one destroys the current one.
            if (CurrentShield)
            {
                CurrentShield.DestroyShield();
            }

            CurrentShield = shield;
        }

        Taunt taunt = effect.GetComponent<Taunt>();
        if (taunt)
        {
            var enemies = Game.Instance.GetEnemies(Faction);
            foreach (var enemy in enemies)
            {
                if (enemy.Performer)
                {
                    enemy.Performer.OnTauntStateChange();
                }
            }
            IsTaunting = true;
        }

        // A turn speed effect shifts the notch end value by its directed notches, never below 0;
        // for example an end value of 2 with -3 becomes 0.
        TurnSpeedModifier speed = effect.GetComponent<TurnSpeedModifier>();
        if (speed)
        {
            var prev_charge_value = this.NotchCharge.Value;
            this.NotchCharge.EndValue += speed.DirectedNotches;

            // Prevent getting a negative end value
            this.NotchCharge.EndValue = (int)Mathf.Max(0, this.NotchCharge.EndValue);

            var new_charge_value = this.NotchCharge.Value;
            Debug.Log("Charge Modified: " + prev_charge_value + " > " + new_charge_value);
        }

        PreventCharging charge = effect.GetComponent<PreventCharging>();
        if (charge)
        {
            // A new freeze lifts the previous one first, then its own notch charge becomes
            // FrozenCharge.
            if (FrozenCharge)
            {
                PreventCharging prev = FrozenCharge.GetComponent<PreventCharging>();
                if (prev)
                {
                    prev.RemoveFreeze();
                }
            }

            FrozenCharge = charge.GetComponent<NotchCharge>();


            if (UI && UI.ActionText)
            {
                UI.ActionText.text = LocalisationManager.Instance.GetLocalisedText(charge.Text);
            }
        }

        ModifyMaxHealth hp = effect.GetComponent<ModifyMaxHealth>();
        if (hp)
        {
            // Max health offset is rebuilt from all ModifyMaxHealth effects: flat amounts plus
            // percentages of unmodified max health. For example, with 200 unmodified, +20 flat and
            // +10 percent give 20 + 20 = 40.
            List<ModifyMaxHealth> hps = GetActiveEffectsOfType<ModifyMaxHealth>(false);
            int accumulated_offset = 0;
            int accumulated_percentage = 0;
            foreach (var h2p in hps)
            {
                accumulated_offset += h2p.GetDirectedAmount();
                accumulated_percentage += h2p.GetDirectedPercent();
            }

            var health = GetComponent<HealthComponent>();
            if (health)
            {
                if (accumulated_percentage != 0)
                {
                    accumulated_offset += Mathf.RoundToInt(health.UnmodifiedMaxHealth * accumulated_percentage * 0.01f);
                }
                health.MaxHealthOffset = accumulated_offset;
                // On an increase, current health rises by the new effect's own amount only; with
                // the example above and a new +10 percent effect, current health gains 20.
                if (hp.Mode == ModifyMaxHealth.EMode.Increase)
                {
                    // modify current health too

                    int absolute_health_to_add = 0;
                    absolute_health_to_add += hp.GetDirectedAmount();
                    absolute_health_to_add += Mathf.RoundToInt(health.UnmodifiedMaxHealth * hp.GetDirectedPercent() * 0.01f);
                    // On increase, current health goes up by the new modifier's amount only.
                    health.RawModifyHealth(absolute_health_to_add);
                }
            }
        }

        CardEffectBase[] base_components = effect.GetComponents<CardEffectBase>();
        foreach (var comp in base_components)
        {
            if (this.Performer)
            {
                if (comp.UseCustomIdle)
                {
                    this.Performer.RefreshCustomIdle();
                }
                if (comp.CustomMaterial)
                {
                    this.Performer.RefreshCustomMaterial();
                }
                PreventCharging prevent_charging = comp as PreventCharging;
                if (prevent_charging)
                {
                    this.Performer.RefreshCustomIdle();
                }
            }
        }

        // The new effect's elements are added at once, and the full set is recomputed from active
        // DefenseDown effects for Update to publish.
        DefenseDown defense_down = effect.GetComponent<DefenseDown>();
        if (defense_down)
        {
            foreach (BuffType buff_type in defense_down.BuffTypes)
            {
                if (buff_type.IsElement())
                {
                    AppliedElementalWeaknesses.Add(buff_type.Element);
                }
            }

            NewAppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
            List<DefenseDown> defense_downs = GetActiveEffectsOfType<DefenseDown>(true);
            foreach (var down in defense_downs)
            {
                foreach (BuffType buff_type in down.BuffTypes)
                {
                    if (buff_type.IsElement())
                    {
                        NewAppliedElementalWeaknesses.Add(buff_type.Element);
                    }
                }
            }
        }

        RefreshCardValues = true;
    }

    /// <summary>
    /// Undoes the state kept in OnEffectAdded for a removed effect: clears the shield or freeze
    /// reference, rebuilds the max health offset and weaknesses from the remaining effects and
    /// recomputes taunting.
    /// </summary>
    public override void OnEffectRemoved(CardEffectBase effect)
    {
        base.OnEffectRemoved(effect);

        // Make sure we don't have a dangling shield reference
        Shield shield = effect.GetComponent<Shield>();
        // Only the reference to the removed shield is cleared; another current shield is kept.
        if (shield && CurrentShield == shield)
        {
            CurrentShield = null;
        }

        PreventCharging charge = effect.GetComponent<PreventCharging>();
        if (charge)
        {
            FrozenCharge = null;
            if (UI && UI.ActionText)
            {
                UI.SetCardInPlay(CardInPlay);
            }
        }

        ModifyMaxHealth hp = effect.GetComponent<ModifyMaxHealth>();
        if (hp)
        {
            List<ModifyMaxHealth> hps = GetActiveEffectsOfType<ModifyMaxHealth>(false);
            int accumulated_delta = 0;
            int accumulated_percentage = 0;
            foreach (var h2p in hps)
            {
                accumulated_delta += h2p.GetDirectedAmount();
                accumulated_percentage += h2p.GetDirectedPercent();
            }

            var health = GetComponent<HealthComponent>();
            if (health)
            {
                // Flat amounts and percentage offsets of the remaining effects are both summed.
                if (accumulated_percentage != 0)
                {
                    accumulated_delta += Mathf.RoundToInt(health.UnmodifiedMaxHealth * accumulated_percentage * 0.01f);
                }
                // Only the max health offset changes here; current health is not reduced.
                health.MaxHealthOffset = accumulated_delta;
            }
        }

        CardEffectBase[] base_components = effect.GetComponents<CardEffectBase>();
        foreach (var comp in base_components)
        {
            if (this.Performer)
            {
                if (comp.UseCustomIdle)
                {
                    this.Performer.RefreshCustomIdle();
                }
                if (comp.CustomMaterial)
                {
                    this.Performer.RefreshCustomMaterial();
                }

                PreventCharging prevent_charging = comp as PreventCharging;
                if (prevent_charging)
                {
                    this.Performer.RefreshCustomIdle();
                }
            }
        }

        DefenseDown defense_down = effect.GetComponent<DefenseDown>();
        if (defense_down)
        {
            NewAppliedElementalWeaknesses = new HashSet<Card.ECardElement>();
            List<DefenseDown> defense_downs = GetActiveEffectsOfType<DefenseDown>(true);
            foreach (var down in defense_downs)
            {
                foreach (BuffType buff_type in down.BuffTypes)
                {
                    if (buff_type.IsElement())
                    {
                        NewAppliedElementalWeaknesses.Add(buff_type.Element);
                    }
                }
            }
        }

        // Taunting stays on while any Taunt effect remains.
        IsTaunting = GetActiveEffectsOfType<Taunt>(true).Count > 0;

        RefreshCardValues = true;
    }

    // Buff icons on enemies no longer correspond completely to the buffs that the player's own card
    // has - e.g. status effects can be reflected back as a debuff on the card
    // as opposed to applying to the receiver directly.
    public void GetStatusEffects(ref List<Card.InfoItem> status_effects)
    {
        // Collects visible status texts from active effects; an attack response that has triggered
        // is shown through its triggered effect.
        var card_effects = GetActiveEffectsOfType<CardEffectBase>(false);
        for (int i = 0; i < card_effects.Count; ++i)
        {
            var active_effect = card_effects[i];
            CombatantAttackResponse attack_response = active_effect as CombatantAttackResponse;
            if (attack_response != null && attack_response.TriggeredEffect)
            {
                active_effect = attack_response.TriggeredEffect;
            }

            if (active_effect && !active_effect.Hidden)
            {
                int level = 0;
                int evo = 0;
                // Ability effects use the ability level; card effects use the card's level and
                // evolution; an effect with neither uses 0 for both.
                if (active_effect.Ability)
                {
                    level = active_effect.Ability.Level;
                }
                else if (active_effect.Card)
                {
                    level = active_effect.Card.Level;
                    evo = active_effect.Card.EvolutionLevel;
                }

                var target = active_effect.GetComponent<Targeting>();
                string color = string.Empty;
                String text = active_effect.GetEffectInfo(target, ref color, evo, level, true);
                if (text != string.Empty)
                {
                    if (active_effect.Card)
                    {
                        // Texts read as "text (source name)", with the source name localised.
                        text = string.Format("{1} ({0})", active_effect.Card.Title.Localise(), text);
                    }
                    else if (active_effect.Ability)
                    {
                        text = string.Format("{1} ({0})", active_effect.Ability.abilityName.Localise(), text);
                    }

                    status_effects.Add(new Card.InfoItem(active_effect, active_effect.StatusEffectType,
                            text, color,
                            false));
                }
            }
        }
    }

    /// <summary>
    /// Scales positive healing with receiving healing scalers on this object and its direct
    /// children whose types match the incoming modifiers, have no types or match this combatant.
    /// The combined factor multiplies the amount, then the combined absolute value is added. For
    /// example, 100 with factor 1.2 gives 120, and an absolute value of 10 makes 130. Zero or
    /// negative input is returned unchanged.
    /// </summary>
    public int GetHealingWithBuffs(int incoming_delta, List<string> damage_modifiers, HealthModifier source_effect = null, bool preview = false)
    {
        if (incoming_delta > 0)
        {
            List<HealthModificationScaler> modifiers = new List<HealthModificationScaler>();
            modifiers.AddRange(GetComponents<HealthModificationScaler>()); // as some from ourselves
            foreach (Transform player_tranform in base.transform)
            {
                HealthModificationScaler modification_scaler = player_tranform.GetComponent<HealthModificationScaler>();
                if (modification_scaler != null && modification_scaler.Direction == HealthModificationScaler.ModifierDirection.Receiving && modification_scaler.ModifierType == HealthModificationScaler.EModifierType.Healing)
                {
                    if (damage_modifiers.Intersect(modification_scaler.ModifierTypes).Count() > 0 || modification_scaler.ModifierTypes.Count == 0 || modification_scaler.Match(this))
                    {
                        modifiers.Add(modification_scaler);
                    }
                }
            }
            var factor = HealthModificationScaler.GetCombinedFactor(modifiers);

            var new_delta = (int)Mathf.Round(incoming_delta * factor);

            // A flurry source spreads the absolute bonus over its hits: an EndValue of 4 adds a
            // quarter per call; previews use the whole bonus.
            float magic = 1.0f;

            if (source_effect && !preview)
            {
                var fc = source_effect.GetComponent<FlurryCharge>();
                if (fc)
                {
                    magic = 1.0f / fc.EndValue;
                }
            }

            if (source_effect as HealBasePercentage != null)
            {
                var dbp = source_effect as HealBasePercentage;
                // Percentage heals add only that percentage of the absolute bonus; 50 percent of
                // 10 adds 5.
                new_delta += (int)Mathf.Round(HealthModificationScaler.GetCombinedAbsoluteValue(modifiers) * dbp.Percentage * 0.01f * magic);
            }
            else
            {
                new_delta += (int)Mathf.Round(HealthModificationScaler.GetCombinedAbsoluteValue(modifiers) * magic);
            }

            // Make sure we don't 'reverse' it
            if (incoming_delta < 0 && new_delta > 0)
            {
                return 0;
            }

            // Make sure we don't 'reverse' it
            if (incoming_delta > 0 && new_delta < 0)
            {
                return 0;
            }

            return new_delta;
        }

        return incoming_delta;
    }

    /// <summary>
    /// Scales negative damage like GetHealingWithBuffs, using receiving damage scalers, and also
    /// records for the health display whether a typed scaler made the hit weak or resisted. For
    /// example, -100 with a combined factor of 1.5 gives -150 before the absolute bonus. Zero or
    /// positive input is returned unchanged.
    /// </summary>
    public int GetDamageWithBuffs(int incoming_delta, List<string> damage_modifiers, HealthModifier source_effect = null, bool preview = false)
    {
        if (incoming_delta < 0)
        {
            List<HealthModificationScaler> modifiers = new List<HealthModificationScaler>();
            modifiers.AddRange(GetComponents<HealthModificationScaler>()); // as some from ourselves

            bool is_weak = false;
            Card.ECardElement weakness_element = Card.ECardElement.Neutral;
            bool is_strong = false;

            foreach (Transform player_tranform in base.transform)
            {
                HealthModificationScaler modification_scaler = player_tranform.GetComponent<HealthModificationScaler>();
                if (modification_scaler != null && modification_scaler.Direction == HealthModificationScaler.ModifierDirection.Receiving && modification_scaler.ModifierType == HealthModificationScaler.EModifierType.Damage)
                {
                    if (damage_modifiers.Intersect(modification_scaler.ModifierTypes).Count() > 0 || modification_scaler.ModifierTypes.Count == 0 || modification_scaler.Match(this))
                    {
                        modifiers.Add(modification_scaler);

                        // For the sake of the UI, only actual defense down (not externally attached) should
                        // make the player 'weak'
                        if (modification_scaler.ModifierTypes.Count > 0)
                        {
                            if (modification_scaler.Factor > 1f)
                            {
                                if(modification_scaler.BuffTypes != null)
                                {
                                    foreach (var buff in modification_scaler.BuffTypes)
                                    {
                                        if (buff.IsElement())
                                        {
                                            // Element names are matched in upper case against the
                                            // incoming modifier types, so a Fire weakness needs a
                                            // FIRE modifier to name its element.
                                            if (buff.Element != Card.ECardElement.Neutral && damage_modifiers.Contains(buff.Element.ToString().ToUpper()))
                                            {
                                                weakness_element = buff.Element;
                                            }
                                        }
                                    }
                                }
                                is_weak = true;
                            }
                            else if (modification_scaler.Factor < 1f)
                            {
                                is_strong = true;
                            }
                        }
                    }
                }
            }

            HealthComponent health_comp = GetComponent<HealthComponent>();
            // Only real hits set the display text and send the weakness onboarding event; weakness
            // wins over resistance when both apply.
            if (!preview && health_comp)
            {
                if (is_weak)
                {
                    OnboardingManager.Instance.SendEvent("WeaknessExploited");
                    if (weakness_element != Card.ECardElement.Neutral)
                    {
                        health_comp.WeaknessToDisplay = "WEAKNESS_" + weakness_element.ToString().ToUpper();
                    }
                    else
                    {
                        health_comp.WeaknessToDisplay = "HUD_WEAKNESS";
                    }
                }
                else if(is_strong)
                {
                    health_comp.WeaknessToDisplay = "HUD_RESISTANT".Localise();
                }
            }

            var factor = HealthModificationScaler.GetCombinedFactor(modifiers);

            var new_delta = (int)Mathf.Round(incoming_delta * factor);

            float magic = 1.0f;

            if (source_effect && !preview)
            {
                var fc = source_effect.GetComponent<FlurryCharge>();
                if (fc)
                {
                    magic  =  1.0f / fc.EndValue;
                }
            }

            // Percentage damage adds only that share of the absolute bonus, scaled by the flurry
            // share as for healing.
            if (source_effect as DealBaseDamagePercentage != null)
            {
                var dbp = source_effect as DealBaseDamagePercentage;
                new_delta += (int)Mathf.Round(HealthModificationScaler.GetCombinedAbsoluteValue(modifiers) * dbp.Percentage * 0.01f * magic);
            }
            else
            {
                new_delta += (int)Mathf.Round(HealthModificationScaler.GetCombinedAbsoluteValue(modifiers) * magic);
            }

            // Make sure we don't 'reverse' it
            if (incoming_delta < 0 && new_delta > 0)
            {
                return 0;
            }

            // Make sure we don't 'reverse' it
            if (incoming_delta > 0 && new_delta < 0)
            {
                return 0;
            }

            return new_delta;
        }

        return incoming_delta;
    }

    public bool Dodging
    {
        get
        {
            return _Dodging;
        }
        set
        {
            _Dodging = value;
        }
    }

    /// <summary>
    /// Dodging lasts until the current action completes.
    /// </summary>
    public void OnActionComplete()
    {
        Dodging = false;
    }

    /// <summary>
    /// Starts at 1 and adds each accuracy modifier; values under 1 give the target a chance to
    /// evade.
    /// </summary>
    public float GetAccuracy()
    {
        float accuracy = 1;
        List<AccuracyModifier> modifiers = GetActiveEffectsOfType<AccuracyModifier>(false);
        foreach (AccuracyModifier modifier in modifiers)
        {
            accuracy += modifier.DirectedValue;
        }

        return accuracy;
    }

    /// <summary>
    /// Starts at 0 and adds each agility modifier, giving this combatant's chance to dodge.
    /// </summary>
    public float GetAgility()
    {
        float agility = 0;
        List<AgilityModifier> modifiers = GetActiveEffectsOfType<AgilityModifier>(false);
        foreach (AgilityModifier modifier in modifiers)
        {
            agility += modifier.DirectedValue;
        }

        return agility;
    }

    /// <summary>
    /// Two independent rolls decide a dodge: a miss with chance 1 - accuracy and a dodge with
    /// chance agility. For example, accuracy 0.8 and agility 0.1 give 1 - 0.8 × 0.9 = 0.28.
    /// </summary>
    public void AttemptToDodge(Combatant attacker)
    {
        var accuracy = attacker.GetAccuracy();
        var agility = GetAgility();
        Dodging = false;

        if (accuracy < UnityEngine.Random.value)
        {
            Dodging = true;
        }

        if (agility > UnityEngine.Random.value)
        {
            Dodging = true;
        }
    }

    /// <summary>
    /// The limit break in play comes first, then one waiting to finish; null when neither exists.
    /// </summary>
    public Card GetActiveLimitBreak()
    {
        if (CardInPlay && CardInPlay.LimitBreak)
        {
            return CardInPlay;
        }

        foreach (var card in CardsWaitingToFinish)
        {
            if (card.LimitBreak)
            {
                return card;
            }
        }

        return null;
    }

    /// <summary>
    /// Blocked only while an active limit break has spawned an effect with PreventTraitCharging.
    /// </summary>
    public bool CanChargeLimitBreak()
    {
        Card limit_break = GetActiveLimitBreak();
        if (limit_break)
        {
            var active_effects = limit_break.Sequencer.GetSpawnedEffects();
            for(int i = 0; i < active_effects.Count; ++i)
            {
                if(active_effects[i] != null && active_effects[i].GetComponent<PreventTraitCharging>())
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// While blocking effects exist, returns the largest remaining fraction among them with
    /// charging set to false, plus the longest time and most notches left. Otherwise charging is
    /// true and the result is 1 when a limit break is in play, else the limit break card's charge
    /// value, or 0 without one. For example, a TimeCharge at 0.25 with EndValue 8 leaves 0.75 and
    /// 6.
    /// </summary>
    public float GetLimitBreakCharge(ref bool charging, ref float time_remaining, ref int notches_remaining)
    {

        Card limit_break = GetActiveLimitBreak();

        List<GameObject> charge_go = new List<GameObject>();

        if (limit_break)
        {
            var active_effects = limit_break.Sequencer.GetSpawnedEffects();
            for (int i = 0; i < active_effects.Count; ++i)
            {
                if (active_effects[i] != null && active_effects[i].GetComponent<PreventTraitCharging>())
                {
                    charge_go.Add(active_effects[i]);
                }
            }
        }

        if (charge_go.Count > 0)
        {
            charging = false;
            float charge_percent = 0;
            time_remaining = 0;
            for (int i = 0; i < charge_go.Count; ++i)
            {
                var go = charge_go[i];
                if (go)
                {
                    var time_charge = go.GetComponent<TimeCharge>();
                    if (time_charge)
                    {
                        float value = 1.0f - time_charge.Value;

                        charge_percent = Mathf.Max(charge_percent, value);

                        var time = value * time_charge.EndValue;

                        time_remaining = Mathf.Max(time, time_remaining);
                    }
                    var notch_charge = go.GetComponent<NotchCharge>();
                    if (notch_charge)
                    {
                        float value = 1.0f - Mathf.Clamp01(notch_charge.Value);
                        charge_percent = Mathf.Max(charge_percent, value);
                        var notches = (int)(notch_charge.ChargeCounter.EndValue - notch_charge.ChargeCounter.CurrentValue);

                        notches_remaining = Mathf.Max(notches_remaining, notches);
                    }
                }
            }
            return charge_percent;
        }

        charging = true;

        if (CardInPlay && CardInPlay.LimitBreak)
        {
            return 1.0f;
        }

        if (LimitBreakCard)
        {
            Charge charge = LimitBreakCard.GetComponent<Charge>();
            if (charge)
            {
                return charge.Value;
            }
        }

        return 0;
    }

    /// <summary>
    /// Reports notch totals for display: the freeze's counter wins, clamped at 0, then the turn
    /// counter while a card is in play; otherwise both are 0.
    /// </summary>
    public void GetChargeNotches(ref int num_notches, ref int curr_notches)
    {
        num_notches = 0;
        curr_notches = 0;

        if (FrozenCharge)
        {
            num_notches = (int)FrozenCharge.ChargeCounter.EndValue;
            curr_notches = (int)FrozenCharge.ChargeCounter.CurrentValue;
            if(curr_notches < 0)
            {
                curr_notches = 0;
            }
        }
        else if (NotchCharge && CardInPlay)
        {
            num_notches = (int)NotchCharge.ChargeCounter.EndValue;
            curr_notches = (int)NotchCharge.ChargeCounter.CurrentValue;
        }
    }

    public void SendMessageToActiveEffects(string message)
    {
        // Advancing notches also advances the limit break card's own notch charge unless an active
        // limit break blocks it.
        if(message == "AdvanceNotches")
        {
            RefreshCardValues = true;

            // Talents should still work if you're in Limit Break
            if (LimitBreakCard != null && CanChargeLimitBreak())
            {
                var notch_charge = LimitBreakCard.GetComponent<NotchCharge>();
                if (notch_charge != null)
                {
                    notch_charge.AdvanceNotches();
                }
            }
        }

        // Sends to each card's effects first, then to a copy of the combatant's own effect list so
        // receivers may change it.
        List<Card> cards = GetComponentsInChildren<Card>().ToList();

        foreach (Card card in cards)
        {
            foreach (var effect in card.GetActiveEffects())
            {
                effect.SendMessage(message, SendMessageOptions.DontRequireReceiver);
            }
        }

        var active_effects = new List<GameObject>(GetActiveEffects());
        foreach(var active_effect in active_effects)
        {
            active_effect.SendMessage(message, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Clones this object and copies the on-demand references onto the clone; the enemy timeline
    /// sprite is copied only when set.
    /// </summary>
    public UnityEngine.GameObject Instantiate()
    {
        UnityEngine.GameObject instance = UnityEngine.Object.Instantiate<GameObject>(base.gameObject);
        var com = instance.GetComponent<Combatant>();

        com.performerParent.SetReference(performerParent.GetReference());
        com.TimeLineSprite.SetReference(TimeLineSprite.GetReference());
        if (EnemyTeamTimeLineSprite.GetReference())
            com.EnemyTeamTimeLineSprite.SetReference(EnemyTeamTimeLineSprite.GetReference());

        return instance;
    }

    /// <summary>
    /// True when no performer is assigned yet.
    /// </summary>
    public bool ShouldPreloadPerformer()
    {
        return Performer == null;
    }

    public List<ESkinType> GetSkins()
    {
        return Skins;
    }

    /// <summary>
    /// Queues an event until the next dispatch.
    /// </summary>
    public void InformOfReactableEvent(ReactableEvent reactable_event)
    {
        if (ReactableEvents == null)
        {
            ReactableEvents = new List<ReactableEvent>();
        }

        ReactableEvents.Add(reactable_event);
    }

    /// <summary>
    /// Every queued event triggers every apply-effect ability, then the queue empties; with no
    /// abilities list the events stay queued.
    /// </summary>
    public void DispatchReactableEventsToAbilities()
    {
        if (ApplyEffectAbilities != null && ReactableEvents != null)
        {
            for (int i = 0; i < ReactableEvents.Count; ++i)
            {
                for (int j = 0; j < ApplyEffectAbilities.Count; ++j)
                {
                    ApplyEffectAbilities[j].Trigger(ReactableEvents[i]);
                }
            }

            ReactableEvents.Clear();
        }
    }

    /// <summary>
    /// Writes prefab ids for export: an empty string for no limit break prefab, and deck prefabs
    /// without a Card are skipped.
    /// </summary>
    public override void OnBeforeExportConfig()
    {
        limitBreakCardPrefab = (LimitBreakCardPrefab == null) ? string.Empty : LimitBreakCardPrefab.GetComponent<Card>().Id;
        cardPrefabs = new List<string>();
        foreach (var prefab in CardPrefabs)
        {
            if (prefab.GetComponent<Card>() != null)
                cardPrefabs.Add(prefab.GetComponent<Card>().Id);
        }
    }

    /// <summary>
    /// After the base load, only the limit break id is resolved back to a prefab through the config
    /// resource manager.
    /// </summary>
    public override void LoadConfig(string s)
    {
        base.LoadConfig(s);
        if (!string.IsNullOrEmpty(limitBreakCardPrefab))
        {
            LimitBreakCardPrefab = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Card>(limitBreakCardPrefab).gameObject;
        }
    }

    /// <summary>
    /// Detaches waiting cards from this combatant, so they no longer follow its transform, are not
    /// found among its children and are not destroyed along with it.
    /// </summary>
    public void UnparentCardsWaitingToFinish()
    {
        for(int i = 0; i < CardsWaitingToFinish.Count; ++i)
        {
            CardsWaitingToFinish[i].transform.SetParent(null);
        }
    }
}
