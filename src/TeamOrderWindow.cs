/*
 * Runs a team-selection panel where the player moves archetypes from a collection list into a
 * fixed number of team slots, with different rules for campaign, arena, gauntlet, bounties and
 * guild modes. Show resets the state, collects the player's archetypes in global order and calls
 * Initialise, which rebuilds the collection and slot objects and loads the saved order for the
 * mode. SelectedTeam holds the committed slots. While an archetype is being dragged, drag
 * operations edit a scratch copy, PreviewTeam, which CommitPreviewTeam copies back. Each edit ends
 * in UpdateTeamList, which redraws the slots and greys out ineligible heroes, and Update and
 * LateUpdate refresh buttons, cooldown fills, panel tweens and alpha every frame.
 */
using Onboarding;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TeamOrderWindow : MonoBehaviour {
    [Serializable]
    public class TeamMember {
        public Archetype Archetype;

        public TeamMember(Archetype archetype) {
            Archetype = archetype;
        }
    };

    public GameObject CollectionItemPrefab; // The collection item object (used to pick hero)
    public GameObject TeamItemPrefab; // The team item object (used to show the teams)
    public TextMeshProUGUI InfoText;
    public GameObject InfoPanel;
    public Button EditTeamButton;
    public GameObject CollectionPanel;
    public GameObject CollectionList;
    public GameObject TeamList;
    public Button toggleShowCollectionButton;
    public GameObject collectionButtonUpArrow;
    public GameObject collectionButtonDownArrow;
    public TextMeshProUGUI collectionButtonText;
    public GameObject elementWheel;
    public RectTransform MaskRect;
    public RectTransform TeamRect;
    public ScrollRect TeamScroll;

    /// <summary>
    /// The player's archetypes, ordered as in ArchetypeManager's global list and rebuilt by Show.
    /// CollectionItems[i] is created for Archetypes[i], and UpdateTeamList relies on that shared
    /// index.
    /// </summary>
    [HideInInspector] public List<Archetype> Archetypes;
    /// <summary>
    /// Holds one entry per team slot, with length max_team_size; a null entry is an empty slot.
    /// </summary>
    [HideInInspector] public List<TeamMember> SelectedTeam;
    /// <summary>
    /// Has the same length as SelectedTeam, but it is read and written only while
    /// draggingTeamMember is set.
    /// </summary>
    [HideInInspector] public List<Archetype> PreviewTeam;
    List<HeroCollectionItem> CollectionItems;
    List<NewHeroTeamItem> TeamItems;
    ActivationController Activation;
    bool displaying = false;
    /// <summary>
    /// Set from the gauntlet attempt in Show, and otherwise only read when UpdateTeamList sets
    /// button interactability.
    /// </summary>
    bool TeamLocked = false;
    Button EnterBattleButton;
    /// <summary>
    /// When false, arena cooldowns do not block adding or picking up a hero, and the cooldown fill
    /// stays at zero.
    /// </summary>
    bool AffectedByCooldown;
    DungeonFlow.EGameMode gameMode;
    /// <summary>
    /// Only decides whether the collection is shown in preview mode, through
    /// ShouldShowHeroCollection; in other modes EditingTeam decides.
    /// </summary>
    bool showCollection = false;
    Quest.PartyRequirement Restriction = Quest.PartyRequirement.None;
    List<Card.ECardElement> ElementRestrictions = new List<Card.ECardElement>();
    Archetype ArchetypeRestriction = null;
    /// <summary>
    /// While this is non-null, UpdateTeamList, slot drops, removals, slot checks, shifting and
    /// swapping all work on PreviewTeam instead of SelectedTeam.
    /// </summary>
    Archetype draggingTeamMember = null;
    public bool PreventDraggingTeamMember = false;
    Quest quest;

    /// <summary>
    /// Reports false while the PitUI leaderboard is showing, even if Show has set displaying and
    /// Close has not been called.
    /// </summary>
    public bool Displaying {
        get {
            if (PitUI.Instance && PitUI.Instance.showLeaderboard) { return false; }
            return displaying;
        }
    }

    public DungeonFlow.EGameMode GameMode {
        get { return gameMode; }
    }

    bool EditingTeam { get; set; }

    /// <summary>
    /// True only when a PitUI exists and its state machine is in ChooseOpponent or MatchMaking. In
    /// that state the collection follows the toggle button rather than EditingTeam, and the mask is
    /// hidden.
    /// </summary>
    public bool PreviewMode {
        get {
            if (PitUI.Instance) {
                if (PitUI.Instance.SM.CurrentState == "ChooseOpponent"
                    || PitUI.Instance.SM.CurrentState == "MatchMaking") {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The up and down arrows pick up the new value through the Activation predicates in Start, and
    /// the panel picks it up through Update's tween.
    /// </summary>
    public void ToggleShowCollection() {
        showCollection = !showCollection;
        collectionButtonText.text = showCollection ? "MB_CLOSE".Localise() : "FE_SHOW_HEROES".Localise();
    }

    /// <summary>
    /// Registers visibility predicates that LateUpdate re-evaluates each frame through
    /// Activation.Update. The info panel's predicate always returns false, so it stays inactive.
    /// RemoveAllListeners keeps a second Start from adding a second toggle handler.
    /// </summary>
    void Start () {
        Activation = new ActivationController();
        Activation.Add(EditTeamButton.gameObject, () => { return AllowEditingTeam() && !EditingTeam; }, false);
        Activation.Add(InfoPanel.gameObject, () => { return false; }, false);
        if (CollectionPanel) {
            Activation.Add(CollectionPanel.gameObject, () => { return IsHeroCollectionActive(); }, false);
        }
        Activation.Add(toggleShowCollectionButton.gameObject, () => PreviewMode, false);
        Activation.Add(collectionButtonUpArrow, () => { return !showCollection; }, false);
        Activation.Add(collectionButtonDownArrow, () => { return showCollection; }, false);
        Activation.Add(MaskRect.gameObject, () => { return !PreviewMode; }, false);
        EditTeamButton.onClick.RemoveAllListeners();
        EditTeamButton.onClick.AddListener(() => {
            EditingTeam = !EditingTeam;
        });
    }

    /// <summary>
    /// Resets the restriction to None, so every non-null archetype passes the restriction check. No
    /// redraw happens here, so the greying changes only at the next UpdateTeamList.
    /// </summary>
    public void ClearPartyRestriction() {
        Restriction = Quest.PartyRequirement.None;
        ElementRestrictions = new List<Card.ECardElement>();
    }

    /// <summary>
    /// Each overload stores the restriction and redraws at once, so the collection greying reflects
    /// it immediately.
    /// </summary>
    public void SetPartyRestriction(Quest.PartyRequirement restriction, Archetype archetypeRestriction) {
        Restriction = restriction;
        ArchetypeRestriction = archetypeRestriction;
        UpdateTeamList();
    }

    public void SetPartyRestriction(Quest.PartyRequirement restriction, Card.ECardElement elementRestrictions) {
        Restriction = restriction;
        ElementRestrictions = new List<Card.ECardElement> { elementRestrictions };
        UpdateTeamList();
    }

    public void SetPartyRestriction(Quest.PartyRequirement restriction, List<Card.ECardElement> elementRestrictions) {
        Restriction = restriction;
        ElementRestrictions = elementRestrictions;
        UpdateTeamList();
    }

    /// <summary>
    /// For ArchetypeElement, the archetype must carry every required element. For example, a
    /// requirement of {Fire, Water} against an archetype with {Fire} gives an intersect count of 1,
    /// which is not 2, so the result is false. An empty requirement list gives 0 == 0, which is
    /// true. A null archetype and any requirement kind not listed return false.
    /// </summary>
    private bool DoesArchetypeSatisfyCurrentRestriction(Archetype archetype) {
        if (archetype != null) {
            switch (Restriction) {
                case Quest.PartyRequirement.None:
                    return true;
                case Quest.PartyRequirement.ArchetypeElement:
                    return ElementRestrictions.Intersect(archetype.elements).Count() == ElementRestrictions.Count();
                case Quest.PartyRequirement.SpecificArchetype:
                    return archetype.archetypeName == ArchetypeRestriction.archetypeName;

            }
        }
        return false;
    }

    /// <summary>
    /// Hides the collection panel when editing is not allowed, or in a campaign with a single slot
    /// and a single owned archetype.
    /// </summary>
    bool IsHeroCollectionActive() {
        if (AllowEditingTeam() == false) {
            return false;
        }

        if (gameMode == DungeonFlow.EGameMode.Campaign && SelectedTeam != null && SelectedTeam.Count == 1 && Archetypes.Count == 1) {
            return false;
        }

        return true;
    }

    bool ShouldShowHeroCollection() {
        if (PreviewMode) {
            return showCollection;
        }

        return EditingTeam;
    }

    /// <summary>
    /// In a campaign, editing is blocked when only one archetype is owned, while the open dungeon
    /// sequence is the first of DungeonManager's sequences, or while that sequence has a stepClose
    /// set. In the gauntlet, editing is blocked while an attempt is in progress. All other modes
    /// allow it.
    /// </summary>
    bool AllowEditingTeam() {
        if (gameMode == DungeonFlow.EGameMode.Campaign) {
            if (Archetypes.Count == 1) {
                return false;
            }

            if (FrontEnd.Instance.dungeonsUI && FrontEnd.Instance.dungeonsUI.DungeonSequence && FrontEnd.Instance.dungeonsUI.DungeonSequence.Id == DungeonManager.Instance.dungeonSequences[0].Id) {
                return false;
            }

            if (FrontEnd.Instance.dungeonsUI
                && FrontEnd.Instance.dungeonsUI.DungeonSequence
                && FrontEnd.Instance.dungeonsUI.DungeonSequence.stepClose != null) {
                return false;
            }
        }

        if (gameMode == DungeonFlow.EGameMode.Gauntlet && Gauntlet.Instance.IsAttemptInProgress) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The order of steps matters: the mode must be assigned before Initialise, because Initialise
    /// reads it for the drag components, the gauntlet health bars and the saved team order. The
    /// gauntlet team and the auto-fill are added after Initialise has created the empty slots.
    /// </summary>
    public void Show(DungeonFlow.EGameMode game_mode, int max_team_size, List<Archetype> archetypes, Button enter_battle_button, RectTransform layout_transform, bool affected_by_cooldown = true) {
        Debug.Log("Showing TeamOrderWindow");

        if (gameMode == DungeonFlow.EGameMode.Arena) {
            // We don't want to show the hero collection by default in Arena, it's only activated when editing.
            showCollection = false;
        }

        CollectionPanel.GetComponent<UIShowHide>().SetInHiddenPos();
        elementWheel.GetComponent<UIShowHide>().SetInHiddenPos();

        TeamLocked = false;
        displaying = true;
        gameMode = game_mode;
        // This assignment goes through the Quest setter. With a null quest, the team-requirement
        // check passes, so the setter changes nothing.
        Quest = null; // This does pregame reset when changing modes

        Archetypes.Clear();
        // Keeps the global order while using the player's own archetype instances. For example, a
        // global list of [A, B, C] and player archetypes of [C, A] give Archetypes = [A, C].
        foreach (var global_archetype in ArchetypeManager.Instance.archetypes) {
            var player_archetype = archetypes.Find(x => x.Id == global_archetype.Id);
            if (player_archetype != null) {
                Archetypes.Add(player_archetype);
            }
        }

        Initialise(max_team_size);

        EnterBattleButton = enter_battle_button;
        AffectedByCooldown = affected_by_cooldown;

        InfoText.text = "TAP_TO_ADD_TO_TEAM".Localise();

        // Fills the slots with the current gauntlet attempt's heroes, and locks the team while
        // that attempt is in progress.
        if (game_mode == DungeonFlow.EGameMode.Gauntlet && Gauntlet.Instance.CurrentAttempt != null) {
            TeamLocked = Gauntlet.Instance.IsAttemptInProgress;
            foreach (var the_man in Gauntlet.Instance.CurrentAttempt.archetypes) {
                AddArchetypeToTeam(the_man);
            }
        }

        // Editing starts on when the team has an empty slot or when the player owns more
        // archetypes than there are slots. The campaign and gauntlet branches below then override
        // this value.
        EditingTeam = !HasCompleteTeam() || archetypes.Count > max_team_size;

        // When the player owns exactly as many archetypes as there are slots (1 or 2), the
        // campaign fills the team automatically. EditingTeam is then forced on for every campaign.
        if (gameMode == DungeonFlow.EGameMode.Campaign) {
            if (max_team_size == 1
                && Archetypes.Count == 1) {
                // With only one archetype available, we just set that as the team
                AddArchetypeToTeam(archetypes[0]);
            }
            else if (max_team_size == 2
                && Archetypes.Count == 2) {
                // IsInTeam skips any archetype already placed from the saved order, so each
                // archetype fills at most one slot. For example, if the saved slot 0 is A, only B
                // is added, and it goes into slot 1.
                for (int i = 0; i < Archetypes.Count; i++) {
                    if (IsInTeam(archetypes[i]) == false) {
                        AddArchetypeToTeam(archetypes[i]);
                    }
                }
            }

            EditingTeam = true;
        }
        else if (game_mode == DungeonFlow.EGameMode.Gauntlet) {
            EditingTeam = !TeamLocked;
        }

        // Gives the mask both the width and height of layout_transform and moves it there, while
        // the scroll view takes only the width and the position.
        MaskRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, layout_transform.rect.width);
        MaskRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, layout_transform.rect.height);
        MaskRect.position = layout_transform.position;

        // Our scroll view needs some updates
        var scroll_rect_transform = TeamScroll.transform as RectTransform;
        if (scroll_rect_transform) {
            scroll_rect_transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, layout_transform.rect.width);
            scroll_rect_transform.position = layout_transform.position;
        }
    }

    /// <summary>
    /// Rebuilds the team layout immediately and resets its x position to 0, so the scroll content
    /// starts at the left edge. Turning TeamScroll off and on again makes its components re-run
    /// their own enable handling.
    /// </summary>
    public void OnEnable() {
        if (TeamScroll && TeamRect) {
            var mask_transform = MaskRect.transform as RectTransform;
            if (mask_transform) {
                LayoutRebuilder.ForceRebuildLayoutImmediate(TeamRect);
                var t = TeamRect.transform.localPosition;
                t.x = 0;
                TeamRect.transform.localPosition = t;
            }
        }

        TeamScroll.gameObject.SetActive(false);
        TeamScroll.gameObject.SetActive(true);
    }

    public void Close() {
        displaying = false;
    }

    public bool IsOpen() {
        return Displaying;
    }

    /// <summary>
    /// A campaign returns the open dungeon's own EnemyElements list, not a copy. Guild duels and
    /// guild war battles fill a new list through GuildController. The arena and every other mode
    /// return an empty list.
    /// </summary>
    List<Card.ECardElement> GetOpponentElements() {
        List<Card.ECardElement> elements = new List<Card.ECardElement>();

        if (gameMode == DungeonFlow.EGameMode.Campaign) {
            if (FrontEnd.Instance.dungeonsUI.Dungeon) {
                return FrontEnd.Instance.dungeonsUI.Dungeon.EnemyElements;
            }
        }
        else if (gameMode == DungeonFlow.EGameMode.Arena) {
            // Do nothing
        }
        else if (gameMode == DungeonFlow.EGameMode.GuildDuel || gameMode == DungeonFlow.EGameMode.GuildWarBattle) {
            if (GuildController.Instance) {
                GuildController.Instance.GetOpponentElements(ref elements);
            }
        }

        return elements;
    }

    /// <summary>
    /// Rebuilds all per-show state from scratch, so a later Show with a different team size or
    /// archetype list does not keep stale items.
    /// </summary>
    void Initialise(int max_team_size) {
        CollectionItems = new List<HeroCollectionItem>();
        TeamItems = new List<NewHeroTeamItem>();

        SelectedTeam = new List<TeamMember>();
        PreviewTeam = new List<Archetype>();
        // Pre-filling the slots with nulls makes indexing by slot valid before any hero is placed.
        for (int i = 0; i < max_team_size; i++) {
            SelectedTeam.Add(null);
            PreviewTeam.Add(null);
        }

        // Destroy the old ones
        foreach (Transform child in CollectionList.transform) {
            Destroy(child.gameObject);
        }

        foreach (Transform child in TeamList.transform) {
            Destroy(child.gameObject);
        }

        for (int i = 0; i < Archetypes.Count; ++i) {
            var go = Instantiate(CollectionItemPrefab);
            go.transform.SetParent(CollectionList.transform, false);
            var collection_item = go.GetComponent<HeroCollectionItem>();
            collection_item.Archetype = Archetypes[i];
            CollectionItems.Add(collection_item);

            var opp_elements = GetOpponentElements();
            collection_item.RateAgainstElements(opp_elements);
            collection_item.Icon.sprite = Archetypes[i].archetypeIcon;

            // The drag-drop component is only attached when editing is allowed, so locked teams
            // cannot be rearranged by dragging.
            if (AllowEditingTeam()) {
                collection_item.gameObject.AddComponent<HeroTeamMemberDragDrop>();
            }
        }

        for (int i = 0; i < max_team_size; i++) {
            var go = Instantiate(TeamItemPrefab);
            go.transform.SetParent(TeamList.transform, false);
            var team_item = go.GetComponent<NewHeroTeamItem>();

            if (AllowEditingTeam()) {
                // Only the hero details is draggable
                team_item.HeroDetails.gameObject.AddComponent<HeroTeamMemberDragDrop>();
            }

            team_item.Index = i;
            TeamItems.Add(team_item);

            // A gauntlet slot shows the hero's health bar instead of its level, but only when all
            // three child objects exist.
            if (gameMode == DungeonFlow.EGameMode.Gauntlet) {
                if (team_item.HeroDetails.levelGroup != null && team_item.HeroDetails.levelBarParent != null && team_item.HeroDetails.healthBarParent != null) {
                    team_item.HeroDetails.levelGroup.SetActive(false);
                    team_item.HeroDetails.levelBarParent.SetActive(false);
                    team_item.HeroDetails.healthBarParent.SetActive(true);
                }
            }
        }

        // Loads the saved order for the mode into the first slots, except in the arena. Entries
        // past max_team_size are dropped; for example, a saved [A, B, C] with two slots gives A
        // and B.
        var n = 0;
        if (GameMode != DungeonFlow.EGameMode.Arena) {
            if (Session.Instance.Player.TeamOrders.ContainsKey(GameMode)) {
                var team = Session.Instance.Player.TeamOrders[GameMode];
                if (team != null) {
                    foreach (var a in team) {
                        if (n < max_team_size) {
                            SelectedTeam[n] = new TeamMember(a);
                            ++n;
                        }
                    }
                }
            }
        }

        UpdateTeamList();
    }

    public void RefreshRating() {
        HeroCollectionItem[] hero_list = CollectionList.GetComponentsInChildren<HeroCollectionItem>();
        foreach (HeroCollectionItem hero in hero_list) {
            hero.RateAgainstElements(GetOpponentElements());
        }
    }

    /// <summary>
    /// Compares archetypes by reference and only checks SelectedTeam, even while a drag is in
    /// progress.
    /// </summary>
    public bool IsInTeam(Archetype archetype) {
        foreach (TeamMember member in SelectedTeam) {
            if (member != null && member.Archetype == archetype) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the slot index of the first match, or -1 when the archetype is in no slot.
    /// </summary>
    public int GetTeamIndex(Archetype archetype) {
        for (int i = 0; i < SelectedTeam.Count; i++) {
            if (SelectedTeam[i] != null && SelectedTeam[i].Archetype == archetype) {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// This is the single redraw path that every team edit calls. BountiesUI is cleared and then
    /// told about each archetype currently shown in a slot, so its list mirrors the slots.
    /// </summary>
    void UpdateTeamList() {
        BountiesUI.Instance.ClearArchetypes();

        for (int i = 0; i < TeamItems.Count; i++) {
            // While a drag is in progress, the slots display PreviewTeam, so the player sees where
            // the dragged hero would land.
            if (draggingTeamMember) {
                SetUpTeamItem(TeamItems[i], PreviewTeam[i]);
            }
            else if (SelectedTeam[i] != null) {
                SetUpTeamItem(TeamItems[i], SelectedTeam[i].Archetype);
            }
            else {
                SetUpTeamItem(TeamItems[i], null);
            }

            // The archetype is read back from the item after SetUpTeamItem, so it is the one
            // actually displayed, whether it came from the preview or from the committed team.
            var archetype = TeamItems[i].Archetype;
            if (archetype != null && BountiesUI.Instance.IsArchetypeInTeam(archetype) == false) {
                BountiesUI.Instance.HandleArchetypeAdded(archetype);
            }
        }

        for (int i = 0; i < Archetypes.Count; ++i) {
            var button = CollectionItems[i].GetComponent<Button>();

            // The archetype may already be in the team
            bool in_team = false;
            // During a drag, the dragged hero and every preview member count as taken, so none of
            // them can be picked twice.
            if (draggingTeamMember) {
                if (Archetypes[i] == draggingTeamMember || PreviewTeam.Contains(Archetypes[i])) {
                    in_team = true;
                }
            }
            else {
                in_team = IsInTeam(Archetypes[i]);
            }

            // An item is greyed and disabled when it is already taken or fails the party
            // restriction. It is also greyed when the team has no quest-qualifying member and the
            // item itself does not qualify. For example, if the quest needs class X and no X is in
            // the team, only the X heroes stay enabled; once an X is added, the others re-enable.
            if (in_team
                || DoesArchetypeSatisfyCurrentRestriction(Archetypes[i]) == false
                || (DoesTeamSatisfyQuestRequirements() == false && DoesArchetypeSatisfyQuestRequirements(Archetypes[i]) == false)) {
                var dg = CollectionItems[i].GetComponent<UIDesaturate>();
                if (dg) {
                    dg.SetDesaturation(1);
                }
                button.interactable = false;
            } else {
                var dg = CollectionItems[i].GetComponent<UIDesaturate>();
                if (dg) {
                    dg.SetDesaturation(0);
                }

                if (TeamLocked) {
                    // Allow people to inspect heroes when they are on a team that he can't actively edit but can view
                    button.interactable = true;
                }
                else {
                    button.interactable = true;
                }
            }
        }

        if (HasCompleteTeam() == false) {
            InfoText.text = "TAP_TO_ADD_TO_TEAM".Localise();
        }
        else {
            InfoText.text = "TEAM_READY_FOR_BATTLE".Localise();
        }
    }

    /// <summary>
    /// Runs on every redraw, so the old listeners are removed before new ones are added. While the
    /// onboarding step BHH_WorldMapIntro exists, the deck and details buttons are disabled and
    /// desaturated instead of wired up.
    /// </summary>
    void SetUpTeamItem(NewHeroTeamItem item, Archetype team_member) {
        if (team_member != null) {
            item.SetArchetype(team_member);

            var opp_elements = GetOpponentElements();
            item.RateAgainstElements(opp_elements);

            item.EditDeckButton.onClick.RemoveAllListeners();
            if (OnboardingManager.Instance.GetStep<BHH_WorldMapIntro>() == null) {
                item.EditDeckButton.interactable = true;
                item.EditDeckButton.onClick.AddListener(() => {
                    item.ToggleDeck();
                });
            }
            else {
                var dg = item.EditDeckButton.gameObject.AddComponent<UIDesaturate>();
                dg.SetDesaturation(1);
                item.EditDeckButton.interactable = false;
            }

            item.HeroDetailsButton.onClick.RemoveAllListeners();
            if (OnboardingManager.Instance.GetStep<BHH_WorldMapIntro>() == null) {
                item.HeroDetailsButton.onClick.AddListener(() => {
                    EditHero(team_member);
                });
            }
            else {
                var dg = item.HeroDetailsButton.gameObject.AddComponent<UIDesaturate>();
                dg.SetDesaturation(1);
                item.HeroDetailsButton.interactable = false;
            }

            // A gauntlet hero with zero or less health is shown desaturated with a cross.
            if (SingletonConfig<Gauntlet>.Instance != null) {
                if (gameMode == DungeonFlow.EGameMode.Gauntlet && SingletonConfig<Gauntlet>.Instance.GetHealth(team_member) <= 0) {
                    item.HeroDetails.DesaturateAndShowCross();
                }
            }
        } else {
            item.SetArchetype(null);
        }
    }

    /// <summary>
    /// Converts the cooldown seconds into a TimeSpan for the localised template. For example, 3725
    /// seconds formats as 01:02:05.
    /// </summary>
    public static string GetArchetypeCooldownString(Archetype a) {
        TimeSpan expiry = new TimeSpan(0, 0, SingletonConfig<Arena>.Instance.GetArchetypeCooldown(a));
        return string.Format("HC_COOLDOWN".Localise(), a.archetypeName.Localise(), expiry);
    }

    /// <summary>
    /// Mode gates run first. An arena hero on cooldown only shows a message box. In bounties,
    /// during onboarding a hero failing the restriction is silently ignored, and an unavailable
    /// hero is rejected, with a message only when it is not out on a bounty. Otherwise the hero
    /// takes the first empty slot. The method does nothing when all slots are full, and it does not
    /// check whether the hero is already in the team.
    /// </summary>
    public void AddArchetypeToTeam(Archetype archetype) {
        if (gameMode == DungeonFlow.EGameMode.Arena) {
            var cooldown = SingletonConfig<Arena>.Instance.GetArchetypeCooldown(archetype);

            if (cooldown > 0 && AffectedByCooldown) {
                // The last argument is a predicate that turns true once the cooldown has reached
                // zero.
                MessageBoxManager.Instance.Enqueue(() => {
                    return GetArchetypeCooldownString(archetype);
                },
                    true,
                    new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
                    () => SingletonConfig<Arena>.Instance.GetArchetypeCooldown(archetype) <= 0);

                return;
            }
        }
        else if (gameMode == DungeonFlow.EGameMode.Bounties) {
            // Don't allow people to pick off class bounties in bounties in the tutorial
            if (!OnboardingManager.Instance.HasCompleted("BountyOnboarding")
                && DoesArchetypeSatisfyCurrentRestriction(archetype) == false) {
                return;
            }

            if (SingletonConfig<BountyManager>.Instance.IsArchetypeAvailable(archetype) == false) {
                if (SingletonConfig<BountyManager>.Instance.IsArchetypeOnBounty(archetype) == false) {
                    MessageBoxManager.Instance.Enqueue(() => {
                        return SingletonConfig<BountyManager>.Instance.GetArchetypeCooldownString(archetype);
                    },
                        true,
                        new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
                        () => SingletonConfig<BountyManager>.Instance.GetArchetypeCooldown(archetype) <= 0);
                }

                return;
            }
        }

        for (int i = 0; i < SelectedTeam.Count; i++) {
            if (SelectedTeam[i] == null) {
                OnboardingManager.Instance.SendEvent("AddTeamMember");
                SelectedTeam[i] = new TeamMember(archetype);
                UpdateTeamList();
                break; // Break so we don't duplicate
            }
        }
    }

    /// <summary>
    /// Assigns archetypes[i] to slot i. The list needs at least as many entries as there are slots,
    /// and any extras are ignored.
    /// </summary>
    public void SetUpDefaultTeam(List<Archetype> archetypes) {
        for (int i = 0; i < SelectedTeam.Count; i++) {
            SelectedTeam[i] = new TeamMember(archetypes[i]);
        }

        // Update graphics
        UpdateTeamList();
    }

    /// <summary>
    /// Only fills an empty slot; dropping onto an occupied slot leaves it unchanged, although the
    /// onboarding event is still sent and the slots are redrawn.
    /// </summary>
    public void DropArchetypeIntoTeamSlot(int slot, Archetype archetype) {
        Debug.Log("Archetype dropped");
        OnboardingManager.Instance.SendEvent("AddTeamMember");

        if (draggingTeamMember) {
            if (PreviewTeam[slot] == null) {
                PreviewTeam[slot] = archetype;
            }
        }
        else {
            if (SelectedTeam[slot] == null) {
                SelectedTeam[slot] = new TeamMember(archetype);
            }
        }

        UpdateTeamList();
    }

    /// <summary>
    /// Copies the drag preview into the committed team slot by slot, turning empty preview slots
    /// into empty team slots.
    /// </summary>
    public void CommitPreviewTeam() {
        for (int i = 0; i < PreviewTeam.Count; ++i) {
            if (PreviewTeam[i]) {
                SelectedTeam[i] = new TeamMember(PreviewTeam[i]);
            }
            else {
                SelectedTeam[i] = null;
            }
        }

        UpdateTeamList();
    }

    /// <summary>
    /// Clears every slot holding the archetype and turns editing on, so the collection opens for
    /// the player to refill the team.
    /// </summary>
    public void RemoveArchetypeFromTeam(Archetype archetype) {
        EditingTeam = true;

        if (draggingTeamMember) {
            for (int i = 0; i < PreviewTeam.Count; i++) {
                if (PreviewTeam[i] == archetype) {
                    PreviewTeam[i] = null;
                }
            }
        }
        else {
            for (int i = 0; i < SelectedTeam.Count; i++) {
                if (SelectedTeam[i] != null && SelectedTeam[i].Archetype == archetype) {
                    SelectedTeam[i] = null;
                }
            }
        }

        UpdateTeamList();
    }

    /// <summary>
    /// Indices outside the slot range count as unfilled rather than throwing.
    /// </summary>
    public bool IsTeamSlotFilled(int i) {
        if (draggingTeamMember) {
            if (i >= 0 && i < PreviewTeam.Count && PreviewTeam[i] != null) {
                return true;
            }
        }
        else {
            if (i >= 0 && i < SelectedTeam.Count && SelectedTeam[i] != null && SelectedTeam[i].Archetype != null) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only runs during a drag. It clears slot i by pushing its occupants toward the nearest empty
    /// slot, using the left side if it has any empty slot and otherwise the right. For example, [A,
    /// null, B, C] at i=2 becomes [A, B, null, C], and [A, B, null] at i=0 becomes [null, A, B].
    /// With no empty slot at all, the occupant of i is dropped from the preview.
    /// </summary>
    public void MakeSpaceAtSlot(int i) {
        if (draggingTeamMember) {
            bool has_empty_slots_to_the_right = false;
            bool has_empty_slots_to_the_left = false;

            // Can't push team members around if the target slot is empty
            if (PreviewTeam[i] == null) {
                return;
            }

            // Figure out which way we're going to shuffle empty slots (preferred)
            for (int j = 0; j < PreviewTeam.Count; j++) {
                if (PreviewTeam[j] == null) {
                    if (j < i) {
                        has_empty_slots_to_the_left = true;
                    }
                    else if (j > i) {
                        has_empty_slots_to_the_right = true;
                    }
                }
            }

            if (has_empty_slots_to_the_left) {
                Archetype prev = PreviewTeam[i];
                PreviewTeam[i] = null;

                for (int j = i; j > 0; j--) {
                    var curr = PreviewTeam[j - 1];
                    PreviewTeam[j - 1] = prev;
                    prev = curr;

                    // break out if we've got an empty slot
                    if (prev == null) {
                        break;
                    }
                }
            }
            else if (has_empty_slots_to_the_right) {
                Archetype prev = PreviewTeam[i];
                PreviewTeam[i] = null;

                for (int j = i; j < PreviewTeam.Count - 1; j++) {
                    var curr = PreviewTeam[j + 1];
                    PreviewTeam[j + 1] = prev;
                    prev = curr;

                    if (prev == null) {
                        break;
                    }
                }
            }
            else {
                PreviewTeam[i] = null;
            }

            UpdateTeamList();
        }
    }

    /// <summary>
    /// Only swaps during a drag, and only when the archetype is already in the preview. If it
    /// appears more than once, the last match is used. A hero dragged in from the collection, or
    /// the dragged member itself, is not in the preview, so nothing swaps, but the slots are still
    /// redrawn.
    /// </summary>
    public void SwapTeamMemberIntoIndex(Archetype a, int dest_index) {
        if (draggingTeamMember) {
            int existing_index = -1;
            for (int i = 0; i < PreviewTeam.Count; i++) {
                if (PreviewTeam[i] == a) {
                    existing_index = i;
                }
            }

            if (existing_index >= 0) {
                var temp = PreviewTeam[dest_index];
                PreviewTeam[dest_index] = PreviewTeam[existing_index];
                PreviewTeam[existing_index] = temp;
            }
        }

        UpdateTeamList();
    }

    /// <summary>
    /// Setting a hero starts a drag: the preview becomes the committed team without that hero, so
    /// its old slot looks empty. Setting null ends the drag and the slots show SelectedTeam again;
    /// the preview only takes effect if CommitPreviewTeam ran first.
    /// </summary>
    public Archetype DraggingTeamMember {
        set {
            draggingTeamMember = value;
            if (draggingTeamMember) {
                ResetPreviewTeam();
            }

            Refresh();
            UpdateTeamList();
        }
    }

    /// <summary>
    /// When a drag is in progress, the dragged archetype is left out, so its slot becomes null in
    /// the preview.
    /// </summary>
    public void ResetPreviewTeam() {
        for (int i = 0; i < SelectedTeam.Count; i++) {
            if (SelectedTeam[i] != null && SelectedTeam[i].Archetype != draggingTeamMember) {
                PreviewTeam[i] = SelectedTeam[i].Archetype;
            }
            else {
                PreviewTeam[i] = null;
            }
        }

        UpdateTeamList();
    }

    private void ClearTeam() {
        for (int i = 0; i < SelectedTeam.Count; i++) {
            SelectedTeam[i] = null;
        }

        UpdateTeamList();
    }

    private void EditHero(Archetype archetype) {
        HeroManagementUI.Instance.Open(archetype);
    }

    /// <summary>
    /// Each hero goes through AddArchetypeToTeam, so the mode checks and first-empty-slot placement
    /// apply, and heroes beyond the free slots are dropped.
    /// </summary>
    public void SetAndLockTeam(List<Archetype> archetypes) {
        foreach (var player_archetype in archetypes) {
            AddArchetypeToTeam(player_archetype);
        }
    }

    /// <summary>
    /// A slot holding a member with a null archetype counts as empty. A team with zero slots counts
    /// as complete.
    /// </summary>
    public bool HasCompleteTeam() {
        for (int i = 0; i < SelectedTeam.Count; i++) {
            if (SelectedTeam[i] == null || SelectedTeam[i].Archetype == null) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Activation toggles the mask here, so its earlier state is recorded first, and the scroll
    /// view is reset in the same way as in OnEnable whenever the mask has just become active.
    /// </summary>
    void LateUpdate() {
        var was_active = MaskRect.gameObject.activeSelf;
        Activation.Update();

        if (was_active == false && MaskRect.gameObject.activeSelf) {
            TeamScroll.gameObject.SetActive(false);
            TeamScroll.gameObject.SetActive(true);
        }

        // Outside the inactive dungeons state, the alpha follows both parent fades. For example, a
        // parent alpha of 0.5 and a chooseTeamCanvas alpha of 0.8 give 0.4; otherwise the alpha
        // stays at 1.
        var canvas_group = GetComponent<CanvasGroup>();
        if (canvas_group) {
            canvas_group.alpha = 1;

            if (FrontEnd.Instance.dungeons.CurrentState != "Inactive") {
                var parent_canvas_group = FrontEnd.Instance.dungeonsUI.ui.GetComponent<CanvasGroup>();
                if (parent_canvas_group) {
                    canvas_group.alpha = parent_canvas_group.alpha * FrontEnd.Instance.dungeonsUI.chooseTeamCanvas.alpha;
                }
            }
        }
    }

    /// <summary>
    /// The enter-battle button is active and undimmed only with a complete team and the
    /// CanEnterBattle onboarding done. Once that onboarding is done, an incomplete team only greys
    /// the button and leaves its interactable state as it was.
    /// </summary>
    void Update() {
        if (EnterBattleButton) {
            if (HasCompleteTeam() && OnboardingManager.Instance.HasCompleted("CanEnterBattle")) {
                EnterBattleButton.interactable = true;
                EnterBattleButton.GetComponent<Image>().material = null;

                var dg = EnterBattleButton.gameObject.GetComponent<UIDesaturate>();
                if (dg == null) {
                    dg = EnterBattleButton.gameObject.AddComponent<UIDesaturate>();
                }

                if (dg) {
                    dg.SetDesaturation(0);
                }
            } else {
                if (OnboardingManager.Instance.HasCompleted("CanEnterBattle") == false) {
                    EnterBattleButton.interactable = false;
                }

                var dg = EnterBattleButton.gameObject.GetComponent<UIDesaturate>();
                if (dg == null) {
                    dg = EnterBattleButton.gameObject.AddComponent<UIDesaturate>();
                }

                if (dg) {
                    dg.SetDesaturation(1);
                }
            }
        }

        // For each bounty hero, a hero in the team or out on a bounty hides the cooldown overlay
        // and is fully desaturated. Otherwise the overlay fill shows the cooldown percent.
        if (gameMode == DungeonFlow.EGameMode.Bounties) {
            // Update cooldown graphic
            foreach (var collection_item in CollectionItems) {
                if (IsInTeam(collection_item.Archetype) || SingletonConfig<BountyManager>.Instance.IsArchetypeOnBounty(collection_item.Archetype)) {
                    collection_item.IconDesat.gameObject.SetActive(false);
                    collection_item.GetComponent<UIDesaturate>().SetDesaturation(1);
                }
                else if (collection_item.IconDesat) {
                    collection_item.IconDesat.gameObject.SetActive(true);

                    collection_item.IconDesat.fillAmount = SingletonConfig<BountyManager>.Instance.GetArchetypeCooldownPercent(collection_item.Archetype);
                }
            }
        }
        else if (gameMode == DungeonFlow.EGameMode.Arena) {
            // Update cooldown graphic
            foreach (var collection_item in CollectionItems) {
                if (IsInTeam(collection_item.Archetype)) {
                    collection_item.IconDesat.gameObject.SetActive(false);
                    collection_item.GetComponent<UIDesaturate>().SetDesaturation(1);
                }
                else if (collection_item.IconDesat) {
                    collection_item.IconDesat.gameObject.SetActive(true);

                    // The fill is zero when cooldowns do not apply to this window.
                    collection_item.IconDesat.fillAmount = AffectedByCooldown ? SingletonConfig<Arena>.Instance.GetArchetypeCooldownPercent(collection_item.Archetype) : 0;
                }
            }
        }

        // This runs every frame, so the panel and the element wheel keep tweening toward the state
        // chosen by ShouldShowHeroCollection.
        if (ShouldShowHeroCollection()) {
            CollectionPanel.GetComponent<UIShowHide>().TweenToShowingPos(10);
            elementWheel.GetComponent<UIShowHide>().TweenToShowingPos(10);
        }
        else {
            CollectionPanel.GetComponent<UIShowHide>().TweenToHiddenPos(10);
            elementWheel.GetComponent<UIShowHide>().TweenToHiddenPos(10);
        }
    }

    /// <summary>
    /// Mirrors the gates in AddArchetypeToTeam without showing messages: arena cooldowns and bounty
    /// availability can refuse, and every other mode allows picking up.
    /// </summary>
    public bool CanPickUp(Archetype archetype) {
        if (gameMode == DungeonFlow.EGameMode.Arena) {
            var cooldown = SingletonConfig<Arena>.Instance.GetArchetypeCooldown(archetype);
            if (cooldown > 0 && AffectedByCooldown) {
                return false;
            }
        }
        else if (gameMode == DungeonFlow.EGameMode.Bounties) {
            if (SingletonConfig<BountyManager>.Instance.IsArchetypeAvailable(archetype)) {
                // Until we've done the tutorial, we restrict which archetypes the player can pick
                // up, so checking if restriction passes also validates as 'can pick up'.
                if (!OnboardingManager.Instance.HasCompleted("BountyOnboarding")) {
                    return DoesArchetypeSatisfyCurrentRestriction(archetype);
                }

                return true;
            }

            return false;
        }

            return true;
    }

    /// <summary>
    /// Saving [A, null, B] stores [A, B], so the next Initialise loads B into slot 1.
    /// </summary>
    public void SaveTeamOrder() {
        if (SelectedTeam != null) {
            var team = new List<Archetype>();

            // Filled slots are saved in slot order, and empty slots are skipped.
            foreach (var a in SelectedTeam) {
                if (a != null) {
                    team.Add(a.Archetype);
                }
            }

            Session.Instance.Player.SetTeamOrder(GameMode, team);
        }
    }

    /// <summary>
    /// Asks every slot item and every collection item to refresh itself.
    /// </summary>
    public void Refresh() {
        foreach (var team_item in TeamItems) {
            team_item.Refresh();
        }

        foreach (var collection_item in CollectionItems) {
            collection_item.Refresh();
        }
    }

    /// <summary>
    /// With no quest, or a requirement kind not listed, every archetype qualifies. The element
    /// check reads the combatant prefab's elements, not the archetype's own elements list used by
    /// the party restriction.
    /// </summary>
    bool DoesArchetypeSatisfyQuestRequirements(Archetype dude) {
        if (quest) {
            if (quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype) {
                if (dude.Id == quest.archetype.Id) { return true; }
                return false;
            }
            else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass) {
                if (dude.archetypeClass == quest.archetypeClass) { return true; }
                return false;
            }
            else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeElement) {
                if (dude.combatantPrefab.Elements.Contains(quest.archetypeElement)) { return true; }
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when at least one filled slot qualifies. A quest with an all-empty team gives false.
    /// The slots are read from FrontEnd.Instance.teamOrderWindow.
    /// </summary>
    bool DoesTeamSatisfyQuestRequirements() {
        if (quest) {
            bool one_suffices = false;

            foreach (var id in FrontEnd.Instance.teamOrderWindow.SelectedTeam) {
                if (id != null && DoesArchetypeSatisfyQuestRequirements(id.Archetype)) {
                    one_suffices = true;
                }
            }

            return one_suffices;
        }

        return true;
    }

    /// <summary>
    /// Setting a quest the current team already meets changes nothing; null always counts as met.
    /// </summary>
    public Quest Quest {
        get {
            return quest;
        }
        set {
            quest = value;

            // When the team does not meet the quest, every slot is cleared. A specific-archetype
            // quest then re-adds the matching hero, and a class or element quest auto-adds a hero
            // only when exactly one owned hero qualifies. Editing turns on if slots remain empty.
            if (!DoesTeamSatisfyQuestRequirements()) {
                for (int i = 0; i < SelectedTeam.Count; i++) {
                    SelectedTeam[i] = null;
                }

                UpdateTeamList();

                if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype) {
                    foreach (var ci in CollectionItems) {
                        if (ci.Archetype.Id == quest.archetype.Id) {
                            AddArchetypeToTeam(ci.Archetype);
                            UpdateTeamList();
                        }
                    }
                }
                else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass || quest.partyRequirement == Quest.PartyRequirement.ArchetypeElement) {
                    List<Archetype> candidates = new List<Archetype>();
                    foreach (var ci in CollectionItems) {
                        if (DoesArchetypeSatisfyQuestRequirements(ci.Archetype)) {
                            candidates.Add(ci.Archetype);
                        }
                    }

                    // With two or more qualifying heroes, nothing is added and the player has to
                    // choose one.
                    if (candidates.Count == 1) {
                        AddArchetypeToTeam(candidates[0]);
                        UpdateTeamList();
                    }
                }

                if (!HasCompleteTeam()) {
                    EditingTeam = true;
                }
            }
        }
    }
}
