/*
 * Debug panel for one combatant: it lists the combatant's cards and the characters it can be
 * swapped to, and drives card play, healing and time scale from the UI. Init builds the deck,
 * using the archetype's play cards for players or in Pit mode and the combatant's card prefabs
 * otherwise, then adds limit-break cards, fills both UI lists and selects the first card. Every
 * selection change, whether through SetSelectedCard or the arrow keys in Update, goes through
 * UpdateCardName, which informs the ActionDebugger. Picking a character starts a coroutine that
 * loads on-demand references in two stages, then rebuilds the scene through Game.Instance and
 * restores the debugger's selection. A card is played by calling CreateCardInstance and then
 * DoCardAction.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ActionDebuggerCharacter : MonoBehaviour
{    
    public TextMeshProUGUI CharacterName;
    public UIDesaturate CharacterBanner;

    public TextMeshProUGUI CardName;
    public UIDesaturate CardBanner;

    public TextMeshProUGUI SlowDownText;

    public Toggle KeepAliveToggle;
    public Toggle PreventChargingToggle;
    public Toggle AlwaysPerkToggle;
    public Slider AccuracyModifierSlider;
    public Slider AgilityModifierSlider;
    public Toggle MaxCardToggle;

    /// <summary>
    /// Debug settings paired with the toggles and sliders above; Init with reset writes each
    /// property and its control together so they start in step.
    /// </summary>
    public bool MaxCard { get; set; }
    public bool KeepAlive { get; set; }
    public bool PreventCharging { get; set; }
    public bool AlwaysPerk { get; set; }
    public float AccuracyModifier { get; set; }
    public float AgilityModifier { get; set; }

    public Transform CardList;
    public GameObject CardListItemPrefab;

    public Transform CombatantList;
    public GameObject CombatantListItemPrefab;

    private ActionDebugger ActionDebugger;
    public Combatant MyCombatant;
    /// <summary>
    /// Deck built by Init; its order sets the arrow-key cycling order, with limit-break cards last.
    /// </summary>
    List<Card> CardPrefabs;
    public Card SelectedCard;

    public Text CardFilterText;
    public Text CombatantFilterText;

    /// <summary>
    /// Card object made by CreateCardInstance from the selected prefab; DoCardAction plays it and
    /// CancelCardAction destroys it.
    /// </summary>
    private GameObject CardInstance;

    public void SetSelectedCard(Card c)
    {
        this.SelectedCard = c;
        this.UpdateCardName();
    }

    /// <summary>
    /// Built afresh on every access. With an archetype it collects the card of every
    /// ArchetypeAbilityLimitBreak under the combatant, inactive children included; without one it
    /// holds only the combatant's single LimitBreakCardPrefab.
    /// </summary>
    List<GameObject> LimitBreakCardPrefabs
    {
        get
        {
            List<GameObject> cards = new List<GameObject>();
            if (MyCombatant.Archetype)
            {
                ArchetypeAbilityLimitBreak[] abs = MyCombatant.GetComponentsInChildren<ArchetypeAbilityLimitBreak>(true);
                foreach (ArchetypeAbilityLimitBreak ab in abs)
                {
                    if (ab)
                    {
                        cards.Add(ab.Card.gameObject);
                    }
                }
                return cards;
            }
            else
            {
                cards.Add(MyCombatant.LimitBreakCardPrefab);
                return cards;
            }
        }
    }

    //Gets the play cards from the archetype
    public static List<Card> GetCards(Archetype a)
    {
        List<Card> CardPrefabs = new List<Card>();
        
        CardPrefabs = CardPrefabs.Distinct().ToList();
        
        //Gather the player cards in the archetype
        foreach (ArchetypeAbility ability in a.abilities)
        {
            //Cards
            ArchetypeAbilityPlayCard playcard = ability.performerPrefab as ArchetypeAbilityPlayCard;
            // The as-cast yields null for abilities whose performer prefab is not a play card, so
            // only play-card abilities add a card, in ability order.
            if (playcard)
            {
                CardPrefabs.Add(playcard.Card);
            }
        }
        
        return CardPrefabs;
    }

    /// <summary>
    /// Must run before Update or the card controls are used, since it sets MyCombatant, the deck
    /// and the first selection. With reset the debug toggles and sliders go back to defaults;
    /// without it they keep their current values.
    /// </summary>
    public void Init(ActionDebugger debugger, Combatant combatant, bool reset = false)
    {
        ActionDebugger = debugger;

        MyCombatant = combatant;

        CardPrefabs = new List<Card>();
        // The display name is the object name with any literal "(clone)" text removed, then
        // trimmed.
        CharacterName.text = combatant.name.Replace("(clone)", string.Empty).Trim();

        //Player cards
        if (combatant.Faction == Faction.Player || Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit)
        {
            // The combatant's own prefab list is replaced by the archetype's play cards and its
            // deck reset, so the debugger list and the combatant use the same cards.
            if (combatant.Archetype)
            {
                CardPrefabs = ActionDebuggerCharacter.GetCards(combatant.Archetype);

                //Set the Prefabs list to be this    
                combatant.CardPrefabs.Clear();
                foreach (Card c in CardPrefabs)
                {
                    combatant.CardPrefabs.Add(c.gameObject);
                }
                combatant.ResetCards(false);
            }

        }
        //Enemy
        else
        {
            //Gather the enemy cards in the archetype
            foreach (GameObject prefab in combatant.CardPrefabs)
            {
                // Null entries are logged and skipped; objects without a Card component are
                // skipped silently.
                if (prefab)
                {
                    Card c = prefab.GetComponent<Card>();
                    if (c)
                    {
                        CardPrefabs.Add(c);
                    }
                }
                else
                {
                    Debug.LogError(combatant.name + " has a null card - please fix");
                }
            }
        }

        //Add limit-breaks to the deck
        for (int i = 0; i < LimitBreakCardPrefabs.Count; i++)
        {
            CardPrefabs.Add(LimitBreakCardPrefabs[i].GetComponent<Card>());
        }

        //Remove any old cards
        foreach (Transform t in this.CardList)
        {
            // Unity's Destroy takes effect at the end of the frame, so the old items stay children
            // briefly while the new ones are appended after them.
            Destroy(t.gameObject);
        }

        //Remove any old combatants
        foreach (Transform t in this.CombatantList)
        {
            Destroy(t.gameObject);
        }

        //Create list items for the cards
        foreach (Card c in this.CardPrefabs)
        {
            GameObject instance = GameObject.Instantiate(this.CardListItemPrefab);
            instance.transform.SetParent(this.CardList.transform, false);
            ActionDebuggerCard prefab = instance.GetComponent<ActionDebuggerCard>();
            if (prefab)
            {
                // Passes this panel so the list item can report back to it.
                prefab.SetCard(c, this);
            }
        }

        //Create list items for combatant archetypes
        //Could be dungeon enemies or archetype polymorph
        if (MyCombatant.Faction == Faction.Player || Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit) //Player v polymorph
        {
            // One item per archetype; the loop index i is what SelectCharacter later passes to
            // CreatePlayerArchetype to look up ArchetypeManager.archetypes.
            for (int i = 0; i < SingletonConfig<ArchetypeManager>.Instance.archetypes.Count; i++)
            {
                GameObject instance = GameObject.Instantiate(CombatantListItemPrefab);
                instance.transform.SetParent(this.CombatantList.transform, false);
                ActionDebuggerCharacterListItem item = instance.GetComponent<ActionDebuggerCharacterListItem>();
                if (item)
                {
                    item.SetCombatant(i, SingletonConfig<ArchetypeManager>.Instance.archetypes[i].combatantPrefab, this);
                }
            }
        }
        else
        {
            for (int i = 0; i < ActionDebugger.AllEnemies.Count; i++)
            {
                GameObject instance = GameObject.Instantiate(CombatantListItemPrefab);
                instance.transform.SetParent(this.CombatantList.transform, false);
                ActionDebuggerCharacterListItem item = instance.GetComponent<ActionDebuggerCharacterListItem>();
                if (item)
                {
                    // Here i indexes ActionDebugger.AllEnemies, which CreateMonster reads with the
                    // same index.
                    item.SetCombatant(i, ActionDebugger.AllEnemies[i], this);
                }
            }
        }

        // Requires at least one card in the deck; on an empty list the indexer throws before any
        // reset is applied.
        SelectedCard = CardPrefabs[0];
        this.UpdateCardName();

        //Reset all of the parameters but preserve the class intact
        if (reset)
        {
            // Defaults: KeepAlive on, every other toggle off, both modifiers zero.
            this.KeepAlive = true;
            this.KeepAliveToggle.isOn = KeepAlive;

            this.PreventCharging = false;
            this.PreventChargingToggle.isOn = PreventCharging;

            this.AlwaysPerk = false;
            this.AlwaysPerkToggle.isOn = AlwaysPerk;

            this.MaxCard = false;
            this.MaxCardToggle.isOn = MaxCard;

            this.AccuracyModifier = 0;
            this.AccuracyModifierSlider.value = 0;

            this.AgilityModifier = 0;
            this.AgilityModifierSlider.value = 0;
        }

    }

    void Update()
    {
        // While KeepAlive is set the combatant is fully healed every frame.
        if (MyCombatant && KeepAlive)
        {
            HealthComponent health = MyCombatant.GetComponent<HealthComponent>();
            if (health)
            {
                health.DebugFullyHeal();
            }
        }

        //Major/Minor card keys
        if (Input.GetKeyUp(KeyCode.LeftArrow) || Input.GetKeyUp(KeyCode.UpArrow))
        {
            // Finds the selected card's position by reference; if it is not in the deck, i stays
            // -1 and the key does nothing.
            int i = -1;
            for (int x = 0; x < CardPrefabs.Count; x++)
            {
                if (SelectedCard == CardPrefabs[x])
                {
                    i = x;
                    break;
                }
            }

            if (i != -1)
            {
                i--;
                // Wraps backwards: with 3 cards and index 0 selected, i becomes -1 and then 2.
                if (i < 0)
                {
                    i = CardPrefabs.Count - 1;
                }
                SelectedCard = CardPrefabs[i];
                this.UpdateCardName();
            }
        }
        if (Input.GetKeyUp(KeyCode.RightArrow) || Input.GetKeyUp(KeyCode.DownArrow))
        {
            int i = -1;
            for (int x = 0; x < CardPrefabs.Count; x++)
            {
                if (SelectedCard == CardPrefabs[x])
                {
                    i = x;
                    break;
                }
            }

            if (i != -1)
            {
                i++;
                // Wraps forwards: with 3 cards and index 2 selected, i becomes 3, which exceeds 2,
                // so it returns to 0.
                if (i > CardPrefabs.Count - 1)
                {
                    i = 0;
                }
                SelectedCard = CardPrefabs[i];
                this.UpdateCardName();
            }
        }
    }

    /// <summary>
    /// Single path for every selection change: it shows the localised title and tells the debugger
    /// which card is selected. With no card, neither is updated.
    /// </summary>
    private void UpdateCardName()
    {
        if (SelectedCard)
        {
            CardName.text = SelectedCard.Title.Localise();
            ActionDebugger.SetCard(SelectedCard);
        }
    }

    //Swap Character
    public void SelectCharacter(int i)
    {
        //Swap player
        if (this.MyCombatant.Faction == Faction.Player || Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit) //Player v polymorph
        {
            // Same player-or-Pit test as Init, so the index from a list item is read as an
            // archetype index or an AllEnemies index to match how the list was built.
            this.StartCoroutine(this.CreatePlayerArchetype(i));
        }
        else
        {
            //Swap enemy
            this.StartCoroutine(this.CreateMonster(i));
        }
    }

    /// <summary>
    /// Keeping this in its own method gives each loader callback its own captured item. The
    /// callback records the item in AsyncLevelLoader.OnDemandReferences under its GUID, skipping
    /// items with a null GUID; a repeated GUID overwrites the earlier entry.
    /// </summary>
    void SetupLoader(OnDemandReferenceLoader loader, IOnDemandReference item)
    {
        System.Action addReference = () =>
        {
            if (item.GUID != null)
                Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[item.GUID] = item;
        };

        loader.AddReference(item, addReference);
    }

    //Swap player
    IEnumerator CreatePlayerArchetype(int curr_archetype_i)
    {
        // Every ParticleSystem in the scene has its GameObject destroyed before the swap starts.
        ParticleSystem[] systems_prev = GameObject.FindObjectsOfType<ParticleSystem>();

        foreach (var system in systems_prev)
        {
            UnityEngine.Object.Destroy(system.gameObject);
        }

        //Store this before destroying our objects
        int faction = -1;
        int index = -1;
        // Both values start at -1; if they remain -1 the selection is not restored after the
        // rebuild.
        ActionDebugger.GetCurrCombatantFactionAndIndex(out faction, out index);


        Archetype new_archetype = SingletonConfig<ArchetypeManager>.Instance.archetypes[curr_archetype_i];
        if (new_archetype)
        {
            //Load all the performers associated with the archetype
            HashSet<IOnDemandReference> items_to_load = new HashSet<IOnDemandReference>();
            // References for the archetype and for each of its play cards go into one set, so a
            // reference object shared by several cards is loaded once.
            Singleton<AsyncLevelLoader>.Instance.GetItemsToLoad(new_archetype, ref items_to_load);

            List<Card> cards = ActionDebuggerCharacter.GetCards(new_archetype);
            foreach (Card c in cards)
            {
                Singleton<AsyncLevelLoader>.Instance.GetItemsToLoad(c, ref items_to_load);
            }
            
            OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

            foreach (var item in items_to_load)
            {
                this.SetupLoader(loader, item);
            }

            //Start loading
            loader.Load();

            //Wait until it's loaded
            while (!loader.HasLoaded)
            {
                // A false Update logs and ends the coroutine before the team swap and rebuild, so
                // the old combatant stays. Otherwise it waits a frame and polls again.
                if (!loader.Update())
                {
                    Debug.LogError("Error loading character");
                    yield break;
                }
                else
                {
                    yield return 0;
                }
            }

            //Stage 2
            HashSet<IOnDemandReference> second_stage_items_to_load = new HashSet<IOnDemandReference>();
            // Takes no archetype argument and runs only after the first stage has fully loaded.
            Singleton<AsyncLevelLoader>.Instance.GetSecondStageItemsToLoad(ref second_stage_items_to_load);

            OnDemandReferenceLoader second_stage_loader = new OnDemandReferenceLoader();

            foreach (var item in second_stage_items_to_load)
            {
                this.SetupLoader(second_stage_loader, item);
            }

            //Start loading
            second_stage_loader.Load();

            //Wait until it's loaded
            while (!second_stage_loader.HasLoaded)
            {
                if (!second_stage_loader.Update())
                {
                    Debug.LogError("Error loading character");
                    yield break;
                }
                else
                {
                    yield return 0;
                }
            }

            //PLAYER FACTION
            if (MyCombatant)
            {
                if (faction == Faction.Player)
                {
                    // The saved faction picks which team swaps the archetype on MyCombatant.
                    Singleton<DungeonFlow>.Instance.PlayerTeam.SwapArchetypeForCombatant(MyCombatant, new_archetype);
                }
                else
                {
                    Singleton<DungeonFlow>.Instance.OpponentTeam.SwapArchetypeForCombatant(MyCombatant, new_archetype);
                }
            }

            //Reset Decks etc.
            if (faction == Faction.Player)
            {
                Singleton<DungeonFlow>.Instance.PlayerTeam.ResetQueue();
            }
            else
            {
                Singleton<DungeonFlow>.Instance.OpponentTeam.ResetQueue();
            }

            //Destroy the stuff in the scene
            Game.Instance.DestroyStuff();

            //Create stuff in the scene
            Game.Instance.CreateStuff();
            Game.Instance.CreateEnemies();
            Game.Instance.InitialiseRound();

            // Runs after the scene rebuild so the debugger sees the new combatants. Selection is
            // restored by taking the saved index into the rebuilt ally list of the saved faction,
            // so index 1 picks the second ally again.
            ActionDebugger.Reset();

            //Reset selected
            if (faction != -1 && index != -1)
            {
                ActionDebugger.SelectedCombatant = Game.Instance.GetAllies(faction)[index];
                ActionDebugger.UpdateSelectedCard();
            }

            //Moved here so that Abilities get enabled correctly!
            Game.Instance.GameManager.BeginRound();
            
            bool run_in = false;
            if (run_in)
            {
                //Run in
                GameObject run_in_camera_instance = GameCamera.GetCameraFromPool(Game.Instance.RunInCamPrefab);
                Animator run_in_camera_anim = run_in_camera_instance.GetComponent<Animator>();
                if (run_in_camera_anim != null)
                {
                    run_in_camera_anim.Play("Enter");
                }
            }

            //Combatants
            List<Combatant> combatants = Game.Instance.Combatants;
            foreach (var c in combatants)
            {
                if (c.Performer && run_in)
                {
                    c.Performer.RunIntoPlace();
                }
            }

            // The final yield ends the coroutine one frame after the round begins.
            yield return null;
        }
    }

    //Swap monster
    IEnumerator CreateMonster(int monster_i)
    {
        // Position of MyCombatant among the enemies of the player faction: with enemies A, B, C
        // and MyCombatant B, enemy_i ends as 1.
        List<Combatant> enemies = Game.Instance.GetEnemies(Faction.Player);

        //Preserve position
        int enemy_i = 0;
        foreach (Combatant c in enemies)
        {
            if (c == MyCombatant)
            {
                break;
            }
            enemy_i++;
        }

        //We may not need this now
        ActionDebugger.Enemies[enemy_i].combatant = (ActionDebugger.AllEnemies[monster_i]);

        //Load reference
        if (ActionDebugger.Enemies[enemy_i].combatant.performerParent.Name != null &&
            ActionDebugger.Enemies[enemy_i].combatant.performerParent.AssetBundleName != null)
        {
            HashSet<IOnDemandReference> items_to_load = new HashSet<IOnDemandReference>();
            Singleton<AsyncLevelLoader>.Instance.GetItemsToLoad(ActionDebugger.Enemies[enemy_i].combatant, ref items_to_load);

            OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

            foreach (var item in items_to_load)
            {
                this.SetupLoader(loader, item);
            }

            //Start loading
            loader.Load();

            //Wait until it's loaded
            while (!loader.HasLoaded)
            {
                if (!loader.Update())
                {
                    Debug.LogError("Error loading character");
                    yield break;
                }
                else
                {
                    yield return 0;
                }
            }

            //Stage 2
            HashSet<IOnDemandReference> second_stage_items_to_load = new HashSet<IOnDemandReference>();
            Singleton<AsyncLevelLoader>.Instance.GetSecondStageItemsToLoad(ref second_stage_items_to_load);

            OnDemandReferenceLoader second_stage_loader = new OnDemandReferenceLoader();

            foreach (var item in second_stage_items_to_load)
            {
                this.SetupLoader(second_stage_loader, item);
            }

            //Start loading
            second_stage_loader.Load();

            //Wait until it's loaded
            while (!second_stage_loader.HasLoaded)
            {
                if (!second_stage_loader.Update())
                {
                    Debug.LogError("Error loading character");
                    yield break;
                }
                else
                {
                    yield return 0;
                }
            }
        }

        // Here particle systems are cleared after loading, not before as in CreatePlayerArchetype.
        ParticleSystem[] systems_prev = GameObject.FindObjectsOfType<ParticleSystem>();

        foreach (var system in systems_prev)
        {
            UnityEngine.Object.Destroy(system.gameObject);
        }

        //Store this before destroying our objects
        int faction = -1;
        int index = -1;
        ActionDebugger.GetCurrCombatantFactionAndIndex(out faction, out index);


        //Reset Decks
        Singleton<DungeonFlow>.Instance.PlayerTeam.ResetQueue();

        //Destroy the stuff in the scene
        Game.Instance.DestroyStuff();

        //Create stuff in the scene
        Game.Instance.CreateStuff();
        Game.Instance.CreateEnemies();

        ActionDebugger.Reset();

        //Reset selected
        if (faction != -1 && index != -1)
        {
            ActionDebugger.SelectedCombatant = Game.Instance.GetAllies(faction)[index];
            ActionDebugger.UpdateSelectedCard();
        }

        //Moved here so that Abilities get enabled correctly!
        Game.Instance.InitialiseRound();
        Game.Instance.GameManager.BeginRound();

        bool run_in = false;
        if (run_in)
        {
            //  Run in
            GameObject run_in_camera_instance = GameObject.Instantiate(Game.Instance.RunInCamPrefab);
        }

        List<Combatant> combatants = Game.Instance.Combatants;

        foreach (var c in combatants)
        {
            if (c.Performer && run_in)
            {
                c.Performer.RunIntoPlace();
            }
        }
    }

    //Used in onclick
    public Card CreateCardInstance()
    {
        // Must be called before DoCardAction, which plays this instance rather than the prefab.
        // Returns null when no card is selected.
        if (SelectedCard)
        {
            CardInstance = MyCombatant.CreateAndSetUpCard(SelectedCard.gameObject);
            return CardInstance.GetComponent<Card>();
        }
        return null;
    }

    //Play the selected card if possible
    public void DoCardAction()
    {
        // Plays only when a card is selected and the performer has finished its current action;
        // the debugger card is refreshed either way.
        if (SelectedCard && MyCombatant.Performer.HasFinishedCurrentAction())
        {
            Game.Instance.GameManager.DebugPlayCard(MyCombatant, CardInstance.GetComponent<Card>());
        }
        //Update selected ability
        ActionDebugger.SetCard(SelectedCard);
    }

    //Reset the kapow and clear selection
    public void CancelCardAction()
    {
        if (CardInstance)
        {
            Destroy(CardInstance);
            CardInstance = null;
        }

        // The debugger is pointed back at the selected prefab once the instance is gone.
        ActionDebugger.SetCard(SelectedCard);
    }

    //Manually advance the turn
    public void AdvanceTurn()
    {
        // Every combatant and its children receive OnActionComplete with MyCombatant as the
        // argument; DontRequireReceiver stops errors on objects without a handler. Each
        // combatant's active effects then get AdvanceNotches.
        foreach (var c in Game.Instance.Combatants)
        {
            c.BroadcastMessage("OnActionComplete", MyCombatant, SendMessageOptions.DontRequireReceiver);
            c.SendMessageToActiveEffects("AdvanceNotches");
        }
    }

    //Hops to intro
    public void DoIntro()
    {

        // Needs both a combatant and its performer; otherwise nothing happens.
        if (MyCombatant && MyCombatant.Performer)
        {
            MyCombatant.Performer.DoIntro();
        }
    }

    public void JumpToCard()
    {
    }

    //Set the target at death's door
    public void SetAlmostDead()
    {
        if (MyCombatant)
        {
            HealthComponent health = MyCombatant.GetComponent<HealthComponent>();
            if (health)
            {
                health.DebugSetAlmostDead();
            }
        }
    }

    //Cycle the global time scale
    public void ToggleSpeed()
    {
        // Steps through SlowDownSpeeds and wraps: with three speeds, index 2 becomes 3, which is
        // reset to 0. The label shows the chosen speed followed by x.
        ActionDebugger.Instance.SlowDown++;
        if (ActionDebugger.Instance.SlowDown >= ActionDebugger.Instance.SlowDownSpeeds.Length)
        {
            ActionDebugger.Instance.SlowDown = 0;
        }
        SlowDownText.text = string.Format("{0}x", ActionDebugger.Instance.SlowDownSpeeds[ActionDebugger.Instance.SlowDown]);
    }
}
