/*
 * Finds where the player can get something (a crafting material, a feeder card of a rarity, a
 * monster or a wildcard) and sends them there. Each public Open overload turns its target into a
 * test on a dungeon and difficulty and hands it to the general Open. That Open collects
 * LocationEntry items from open dungeons, adds arena or store entries when relevant, and then acts
 * on the count. With none it shows a message, with one it opens it at once, and with more it
 * builds this panel with one GoToDungeonButton per entry. A button click calls Go, which opens the
 * entry, runs the caller's action stored in goAction and destroys the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Row button for one LocationEntry; Init must run before Go, because Go forwards the stored entry
/// to the stored panel.
/// </summary>
public class GoToDungeonButton : MonoBehaviour
{
    public TextMeshProUGUI title;
    public Image[] elementIcons;
    public GameObject elementsAndStars;
    public GameObject stars;
    public Image[] starIcons;

    private GoToRelevantDungeonUI.LocationEntry location;
    private GoToRelevantDungeonUI parentUI;

    /// <summary>
    /// Resets every element icon and hides the element and star groups, then sets the title by the
    /// first flag found in the order arena, catacombs, store, dungeon; only a dungeon entry shows
    /// icons and stars.
    /// </summary>
    public void Init(GoToRelevantDungeonUI.LocationEntry loc, GoToRelevantDungeonUI parent_ui)
    {
        location = loc;
        parentUI = parent_ui;
        for (int i = 0; i < elementIcons.Length; ++i)
        {
            elementIcons[i].sprite = null;
            elementIcons[i].gameObject.SetActive(false);
        }
        elementsAndStars.SetActive(false);
        stars.SetActive(false);
        if (loc.arena)
        {
            title.text = "MS_ARENA".Localise();
        }
        else if (loc.catacombs)
        {
            // The catacombs_level indexes the current gauntlet event's floors, so it must lie
            // within that array.
            title.text = string.Format("{0} - {1}", "MS_SURVIVAL".Localise(), SingletonConfig<Gauntlet>.Instance.CurrentEvent.floors[loc.catacombs_level].name.Localise());
        }
        else if (loc.buyMaterial || loc.buyFeeders)
        {
            title.text = "QS_BUY_IN_STORE".Localise();
        }
        else if (loc.dungeon)
        {
            elementsAndStars.SetActive(true);
            stars.SetActive(true);
            // Finds the open sequence holding a dungeon with the same Id; the title joins the
            // sequence's name with the name it gives this dungeon at this difficulty.
            DungeonSequence seq = SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Find(x => x.dungeons.Find(y => y.Id == loc.dungeon.Id) != null);
            title.text = string.Format("{0} {1}", seq.GetDisplayName(), seq.GetDisplayName(loc.dungeon, loc.difficulty));

            for (int i = 0; i < elementIcons.Length; ++i)
            {
                // Slots past the dungeon's enemy element count stay hidden from the reset above,
                // and elements past the slot count are not shown.
                if (i < loc.dungeon.EnemyElements.Count)
                {
                    elementIcons[i].sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(loc.dungeon.EnemyElements[i]);
                    elementIcons[i].gameObject.SetActive(true);
                }
            }

            // The star mask holds three bits per difficulty: bits 0 to 2 for normal, 3 to 5 for
            // elite and 6 to 8 for epic; any other difficulty reads the normal bits.
            int dungeonStars = Singleton<Session>.Instance.Player.GetDungeonStars(loc.dungeon);
            // starCount ends as the index of the last set bit in an unbroken run from the group's
            // first bit, or -1 if that first bit is clear. Example for elite with stars
            // 0b000011000: bits 3 and 4 are set and bit 5 is not, so starCount is 1 and icons 0
            // and 1 show.
            int starCount = -1;
            for (int i = 0; i < 3; ++i)
            {
                int mask = 1 << i;
                if (loc.difficulty == DungeonBase.EDungeonDifficulty.ELITE)
                {
                    mask = mask << 3;
                }
                else if (loc.difficulty == DungeonBase.EDungeonDifficulty.EPIC)
                {
                    mask = mask << 6;
                }

                if ((mask & dungeonStars) == 0)
                {
                    // A clear bit stops the count, so set bits after it are ignored.
                    break;
                }

                starCount = i;
            }

            for (int i = 0; i < starIcons.Length; ++i)
            {
                starIcons[i].gameObject.SetActive(i <= starCount);
            }
        }
    }

    /// <summary>
    /// Wired to the button; relies on Init having set both fields.
    /// </summary>
    public void Go()
    {
        parentUI.Go(location);
    }
}

public class GoToRelevantDungeonUI : MonoBehaviour
{
    /// <summary>
    /// Ranks a found dungeon by player progress; the material search fills and emits these in
    /// declared order, Open, AutoBattle, Raid, and loops over their values 0 to 2.
    /// </summary>
    private enum EDungeonStatus
    {
        Open,
        AutoBattle,
        Raid
    }

    /// <summary>
    /// One place to send the player: a dungeon at a difficulty, or an arena, catacombs or store
    /// target set by a flag, in which case dungeon may be null.
    /// </summary>
    public class LocationEntry
    {
        public DungeonBase dungeon;
        public DungeonBase.EDungeonDifficulty difficulty;
        public bool arena;
        public bool catacombs;
        public bool buyMaterial;
        public bool buyFeeders;
        public int catacombs_level;

        public LocationEntry (DungeonBase d, DungeonBase.EDungeonDifficulty di, bool a = false, bool c = false, int cl = 0, bool buy_mat = false, bool buy_feeder = false)
        {
            dungeon = d;
            difficulty = di;
            arena = a;
            catacombs = c;
            catacombs_level = cl;
            buyMaterial = buy_mat;
            buyFeeders = buy_feeder;
        }

        /// <summary>
        /// Flags are checked in the order arena, catacombs, buyFeeders; every other entry takes the
        /// dungeon path and needs a non-null dungeon.
        /// </summary>
        public void OpenLocation()
        {
            // The source is apothecary while the evolution UI exists and its state machine is not
            // Inactive, otherwise quests; only the feeder shop receives it.
            string shop_source = "quests";
            if (Singleton<EvolutionUI>.Instance != null && Singleton<EvolutionUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
            {
                shop_source = "apothecary";
            }

            if (arena)
            {
                // If open, the hero management UI is closed with Close here, while the dungeon
                // path uses Deactivate.
                if (Singleton<HeroManagementUI>.Instance && Singleton<HeroManagementUI>.Instance.IsOpen())
                {
                    Singleton<HeroManagementUI>.Instance.Close();
                }
                SingletonConfig<Arena>.Instance.ShowUI();
            }
            else if (catacombs)
            {
                SingletonConfig<Gauntlet>.Instance.ActivateUI(catacombs_level);
            }
            else if (buyFeeders)
            {
                SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, shop_source);
            }
            else
            {
                if (Singleton<HeroManagementUI>.Instance && Singleton<HeroManagementUI>.Instance.IsOpen())
                {
                    Singleton<HeroManagementUI>.Instance.Deactivate();
                }
                // The sequence, difficulty and forced difficulty are all set before OpenDungeon,
                // which is passed the sequence just stored on FrontEnd.
                DungeonSequence seq = SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Find(x => x.dungeons.Find(y => y.Id == dungeon.Id) != null);
                Singleton<FrontEnd>.Instance.DungeonSequence = seq;
                Singleton<DungeonFlow>.Instance.Difficulty = difficulty;
                if (Singleton<FrontEnd>.Instance && Singleton<FrontEnd>.Instance.dungeonsUI)
                {
                    Singleton<FrontEnd>.Instance.dungeonsUI.ForceDifficultyNextOpen = difficulty;
                }
                Singleton<WorldMap>.Instance.OpenDungeon(Singleton<FrontEnd>.Instance.DungeonSequence, dungeon);

                // Try doing the event for the location if necessary.
                if (!Singleton<Session>.Instance.Player.IntroducedLocations.Contains(seq.Id))
                {
                    // The introduction event is queued and shown only the first time the player
                    // reaches this sequence, and never for sequences under a Challenge or flagged
                    // ignoreIntroduction.
                    if (seq.GetComponentInParent<Challenge>() != null)
                    {
                        // Don't do these events.
                    }
                    else if (seq.ignoreIntroduction)
                    {
                        // Don't do these.
                    }
                    else
                    {
                        Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventLocation(seq));
                        Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.Location);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Built by the rarity overload of Open and captured by its test; passing it to Open also makes
    /// Open add the buy-in-store feeder entry.
    /// </summary>
    public class FeederCardRequirements
    {
        public bool SpecificRarity;
        public Card.ECardRarity Rarity;
    }

    public LayoutGroup dungeonList;
    public GameObject dungeonButtonPrefab;

    /// <summary>
    /// Set to the newest panel when Open shows a list; the buttons and Go use the instance they
    /// were given rather than reading this field.
    /// </summary>
    public static GoToRelevantDungeonUI Instance;

    /// <summary>
    /// Caller's action, run after an entry is chosen from the list.
    /// </summary>
    private Action goAction;

    /// <summary>
    /// Destroys the whole panel object; Go calls it after the chosen entry opens.
    /// </summary>
    public void Close()
    {
        GameObject.Destroy(gameObject);
    }

    /// <summary>
    /// Accepts every dungeon and difficulty, so the result is every open dungeon difficulty,
    /// trimmed to the last five found.
    /// </summary>
    public static void Open(Action go_action)
    {
        Open(go_action, delegate(DungeonBase d, DungeonBase.EDungeonDifficulty diff)
        {
            return true;
        });
    }

    /// <summary>
    /// The requirements object is both captured by the test and passed to Open, which then adds a
    /// buy-in-store feeder entry when any dungeon matches.
    /// </summary>
    public static void Open(Action go_action, bool specific_rarity, Card.ECardRarity rarity)
    {
        FeederCardRequirements fcr = new FeederCardRequirements()
        {
            SpecificRarity = specific_rarity,
            Rarity = rarity
        };

        Open(go_action, delegate(DungeonBase d, DungeonBase.EDungeonDifficulty difficulty)
        {
            return d.ContainsFeederCard(fcr, difficulty);
        }, null, fcr);
    }

    /// <summary>
    /// The monster test ignores difficulty, so each open difficulty of a matching dungeon is
    /// listed.
    /// </summary>
    public static void Open(Action go_action, MonsterInfo.MonsterInfoData monster)
    {
        Open(go_action, delegate(DungeonBase d, DungeonBase.EDungeonDifficulty difficulty)
        {
            return d.ContainsMonster(monster);
        });
    }

    /// <summary>
    /// Passing the material makes Open run its status-ranked material search, which calls
    /// ContainsMaterial itself and does not use this test.
    /// </summary>
    public static void Open(Action go_action, CraftingMaterial material)
    {
        Open(go_action, delegate(DungeonBase d, DungeonBase.EDungeonDifficulty difficulty)
        {
            return d.ContainsMaterial(material, difficulty);
        }, material);
    }

    /// <summary>
    /// The wildcard reaches the special-case block of Open but adds no arena or store entry; only
    /// the test uses it for matching.
    /// </summary>
    public static void Open(Action go_action, Wildcard wildcard)
    {
        Open(go_action, delegate (DungeonBase d, DungeonBase.EDungeonDifficulty difficulty)
        {
            return d.ContainsWildcard(wildcard, difficulty);
        }, null, null, wildcard);
    }

    /// <summary>
    /// The one-star check runs first, so a dungeon passing both checks is ranked Raid; one passing
    /// neither is Open.
    /// </summary>
    private static EDungeonStatus GetDungeonKey(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
    {
        if (Singleton<Session>.Instance.Player.HasOneStarredDungeon(dungeon, difficulty))
        {
            return EDungeonStatus.Raid;
        }
        if (Singleton<Session>.Instance.Player.HasThreeStarredDungeon(dungeon, difficulty))
        {
            return EDungeonStatus.AutoBattle;
        }

        return EDungeonStatus.Open;
    }

    /// <summary>
    /// True when any supplied reward kind is in the milestone; each check runs only for a non-null
    /// argument, so all nulls give false.
    /// </summary>
    private static bool DoesMilestoneContainReward(MilestoneReward milestoneReward, CraftingMaterial material = null, FeederCardRequirements feederCardRequirement = null, Wildcard wildcard = null)
    {
        return material && milestoneReward.ContainsMaterial(material) || feederCardRequirement != null && milestoneReward.ContainsFeederCard(feederCardRequirement) || wildcard && milestoneReward.ContainsWildcard(wildcard);
    }

    /// <summary>
    /// Builds the entry list, adds the special cases, then reports nothing found, opens the only
    /// entry, or builds the list panel.
    /// </summary>
    public static void Open(Action go_action, Func<DungeonBase, DungeonBase.EDungeonDifficulty, bool> test_func, CraftingMaterial material = null, FeederCardRequirements fcr = null, Wildcard wildcard = null)
    {
        List<LocationEntry> locationEntryList = new List<LocationEntry>();
        // Cap on the entry count; the material search raises it as each status fills.
        int maximum_locations = 5;
        if (material)
        {
            Dictionary<EDungeonStatus, List<LocationEntry>> dungeons_by_status = new Dictionary<EDungeonStatus, List<LocationEntry>>();
            // Creates a list for each status so the indexing below always finds a key.
            for (int i = (int)EDungeonStatus.Open; i <= (int)EDungeonStatus.Raid; ++i)
            {
                dungeons_by_status.Add((EDungeonStatus)i, new List<LocationEntry>());
            }
            // A dungeon is tried at elite or epic only if it is in the normal open list and also
            // in that difficulty's open list.
            List<DungeonBase> elite_list = SingletonConfig<DungeonManager>.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.ELITE);
            List<DungeonBase> epic_list = SingletonConfig<DungeonManager>.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.EPIC);
            foreach (DungeonBase dungeon in SingletonConfig<DungeonManager>.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.NORMAL))
            {
                if (dungeon.ContainsMaterial(material, DungeonBase.EDungeonDifficulty.NORMAL))
                {
                    dungeons_by_status[GetDungeonKey(dungeon, DungeonBase.EDungeonDifficulty.NORMAL)].Add(new LocationEntry(dungeon, DungeonBase.EDungeonDifficulty.NORMAL));
                }
                if (elite_list.Contains(dungeon) && dungeon.ContainsMaterial(material, DungeonBase.EDungeonDifficulty.ELITE))
                {
                    dungeons_by_status[GetDungeonKey(dungeon, DungeonBase.EDungeonDifficulty.ELITE)].Add(new LocationEntry(dungeon, DungeonBase.EDungeonDifficulty.ELITE));
                }
                if (epic_list.Contains(dungeon) && dungeon.ContainsMaterial(material, DungeonBase.EDungeonDifficulty.EPIC))
                {
                    dungeons_by_status[GetDungeonKey(dungeon, DungeonBase.EDungeonDifficulty.EPIC)].Add(new LocationEntry(dungeon, DungeonBase.EDungeonDifficulty.EPIC));
                }
            }
            // Each status's entries are inserted at the front, walking backward so their own order
            // is kept, so later statuses end up ahead: Raid, AutoBattle, Open. Example: Open has 6
            // entries, so its last 5 go in, the first is dropped at the cap of 5, and the cap
            // becomes 8; AutoBattle with 2 adds both for 7; Raid with 4 adds one to reach 8, and
            // the cap becomes 11.
            for (int j = (int)EDungeonStatus.Open; j <= (int)EDungeonStatus.Raid; ++j)
            {
                EDungeonStatus status = (EDungeonStatus)j;
                for (int i = dungeons_by_status[status].Count - 1; i >= 0; --i)
                {
                    locationEntryList.Insert(0, dungeons_by_status[status][i]);
                    if (locationEntryList.Count >= maximum_locations)
                    {
                        break;
                    }
                }
                if (locationEntryList.Count >= maximum_locations)
                {
                    maximum_locations += 3;
                }
            }
        }
        else
        {
            // All difficulty values in ascending value order; the last is the highest-valued
            // difficulty, which locking sequences skip.
            System.Collections.Generic.IEnumerable<DungeonBase.EDungeonDifficulty> diff_enumerable =
                System.Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>();
            var diff_last = diff_enumerable.Last();
            foreach (DungeonBase dungeon in SingletonConfig<DungeonManager>.Instance.OpenDungeons(DungeonBase.EDungeonDifficulty.NORMAL))
            {
                bool lock_highest_difficulty = false;
                var sequence = SingletonConfig<DungeonManager>.Instance.GetSequence(dungeon);
                if (sequence && sequence.lockHighestDifficulty)
                    lock_highest_difficulty = true;
                    
                foreach (var diff in diff_enumerable)
                {
                    // This skips only the last difficulty, and only when the dungeon's sequence
                    // locks its highest difficulty.
                    if (lock_highest_difficulty && (diff == diff_last || !lock_highest_difficulty))
                        continue;
                    // A difficulty is listed only if it is open for this dungeon and passes the
                    // caller's test.
                    if (SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(dungeon, diff) && test_func.Invoke(dungeon, diff))
                    {
                        locationEntryList.Add(new LocationEntry(dungeon, diff));
                    }
                }
            }
            // Drops from the front, keeping the last five entries found in dungeon and difficulty
            // order.
            while (locationEntryList.Count > maximum_locations)
            {
                locationEntryList.RemoveAt(0);
            }
        }

        // Add special cases
        if (material != null || fcr != null || wildcard != null)
        {
            // The arena entry goes after the dungeon entries whenever the arena chests hold the
            // material, even if no dungeon does.
            if (material && ArenaContainsMaterial(material))
            {
                locationEntryList.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, true));
            }

            // The feeder store entry is added only when the list already has an entry, so a feeder
            // search with no match still reports nothing found.
            if (locationEntryList.Count > 0)
            {
                if (fcr != null)
                {
                    locationEntryList.Add(new LocationEntry(null, DungeonBase.EDungeonDifficulty.NORMAL, false, false, 0, false, true));
                }
            }
        }

        // Finally open the stuff up
        if (locationEntryList.Count == 0)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("DUNGEON_NOT_FOUND".Localise(), true, new List<MessageBox.ButtonData>
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            });
        }
        else if (locationEntryList.Count == 1)
        {
            // A single entry skips the panel: it is opened directly and the caller's action runs
            // right after.
            LocationEntry location = locationEntryList[0];
            location.OpenLocation();
            go_action();
        }
        else
        {
            // The panel is parented to the front-end canvas, keeping its local layout rather than
            // its world position.
            GameObject goto_dungeon_ui_obj = (GameObject)GameObject.Instantiate(SingletonConfig<Globals>.Instance.goToRelevantDungeonUIPrefab);
            goto_dungeon_ui_obj.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
            Instance = goto_dungeon_ui_obj.GetComponent<GoToRelevantDungeonUI>();
            if (Instance)
            {
                Instance.goAction = go_action;
                // Buttons are made from the end of the list back and each is appended after the
                // existing children, so the last entry becomes the first child of the layout.
                for (int i = locationEntryList.Count - 1; i >= 0; --i)
                {
                    LocationEntry entry = locationEntryList[i];
                    GameObject go_obj = GameObject.Instantiate(Instance.dungeonButtonPrefab);
                    GoToDungeonButton go_button = go_obj.GetComponent<GoToDungeonButton>();
                    if (go_button)
                    {
                        go_button.Init(entry, Instance);
                    }
                    go_obj.transform.SetParent(Instance.dungeonList.transform, false);
                }
            }
        }
    }

    public static bool ArenaContainsMaterial(CraftingMaterial material)
    {
        return SingletonConfig<Arena>.Instance != null && SingletonConfig<Arena>.Instance.ContainsMaterialInChests(material);
    }

    /// <summary>
    /// The entry's UI opens first, then the caller's action runs, then this panel is destroyed.
    /// </summary>
    public void Go(LocationEntry entry)
    {
        entry.OpenLocation();
        goAction.Invoke();
        Close();
    }
}
