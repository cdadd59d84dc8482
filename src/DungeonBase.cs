/*
 * Describes a dungeon as configuration data: its base level with per-difficulty level and reward
 * offsets, turn and health limits, reward tables, scene and theme overrides and team rules, while
 * subclasses supply rooms, enemy elements and combatant prefabs. Most per-difficulty data sits in
 * lists indexed by the integer value of EDungeonDifficulty, so NORMAL, ELITE and EPIC read slots
 * 0, 1 and 2. GetRewards gathers reward components from the DungeonRewards containers for a
 * difficulty plus this object's own components, and the icon, sorting and feeder-card queries
 * build on it. Challenge values travel through JSON as two parallel lists that
 * OnBeforeExportConfig fills and LoadConfig turns back into the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Subclasses decide how rooms are stored and which combatants and elements they hold; everything
/// here works only on the shared level, reward and challenge data.
/// </summary>
public abstract class DungeonBase : ConfigResource {

    [AdvancedInspector.Inspect(Priority = -1)]
    [Newtonsoft.Json.JsonProperty]
    public string dungeonName;

    [AdvancedInspector.Inspect(Priority = -1)]
    [SerializeField]
    [Newtonsoft.Json.JsonProperty]
    public int level;

    [AdvancedInspector.Inspect(Priority = -1)]
    [AdvancedInspector.ReadOnly]
    public int eliteLevelOffset;
    [AdvancedInspector.Inspect(Priority = -1)]
    [AdvancedInspector.ReadOnly]
    public int epicLevelOffset;

    [AdvancedInspector.Inspect(Priority = -1)]
    [AdvancedInspector.Collection(typeof(EDungeonDifficulty))]
    [Newtonsoft.Json.JsonProperty]
    public List<int> difficultyOffsets;

    [AdvancedInspector.Inspect(Priority = -1)]
    [AdvancedInspector.Collection(typeof(EDungeonDifficulty))]
    [Newtonsoft.Json.JsonProperty]
    public List<int> rewardOffsets;

	[System.Serializable]
	[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
	public class CombatantData {

        [Newtonsoft.Json.JsonProperty]
        [Newtonsoft.Json.JsonConverter(typeof(ConfigResourceConverter))]
        public Combatant combatant;

        [Newtonsoft.Json.JsonProperty]
        public int levelOffset;

        [HideInInspector]
        public Archetype archetype;

        /// <summary>
        /// Zero means no cap; ToString only prints the cap when it is above zero.
        /// </summary>
        [Newtonsoft.Json.JsonProperty]
        public int maxInRoom = 0;

        /// <summary>
        /// Example: a combatant named Goblin with levelOffset 2 and maxInRoom 3 gives "[Goblin]
        /// Offset=2 Max=3"; with no combatant it gives "[NULL] LevelOffset 2 Max=3".
        /// </summary>
        public override string ToString() {
            var result = string.Empty;
            if(combatant != null) {
                result = string.Format("[{0}] Offset={1}", combatant.name, levelOffset);
            } else {
                result = string.Format("[NULL] LevelOffset {0}", levelOffset);
            }

            if(maxInRoom > 0) {
                result += " Max=" + maxInRoom;
            }
            return result;
        }
    }

    [System.Serializable]
    public class Room {
        public List<CombatantData> combatants;
    }

    public abstract int GetRoomCount();
    public abstract Room GetRoom(int i);
    public abstract List<Card.ECardElement> EnemyWeaknesses { get; }
    public abstract List<Card.ECardElement> EnemyElements { get; }

    protected override string configType { get { return "DungeonConfig"; } }

    [Newtonsoft.Json.JsonProperty]
    public bool overrideStaminaCost;

    [AdvancedInspector.Inspect("OverrideStaminaCost")]
    [Newtonsoft.Json.JsonProperty]
    public int staminaCost;

    /// <summary>
    /// Reports overrideStaminaCost; the inspector attribute on staminaCost refers to this method by
    /// name.
    /// </summary>
    public bool OverrideStaminaCost() {
        return overrideStaminaCost;
    }

    public abstract List<Combatant> GetCombatantPrefabs();

    [System.Serializable]
    public class ChallengeValues {
        public int maxTurns;
        public int requiredHealthPercent;

        public ChallengeValues(int t, int h) {
            maxTurns = t;
            requiredHealthPercent = h;
        }
    }
    [Newtonsoft.Json.JsonProperty]
    private List<int> maxTurns;
    [Newtonsoft.Json.JsonProperty]
    private List<int> requiredHealthPercent;

    //this array defines the values for various stages of the dungeon and is indexed by EDungeonDifficulty
    [AdvancedInspector.Collection(typeof(EDungeonDifficulty))]
    public ChallengeValues[] challengeValues;

    /// <summary>
    /// Throws if challengeValues has no slot for the difficulty's index, for example an array of
    /// two entries asked for EPIC.
    /// </summary>
    public int GetMaxTurns(EDungeonDifficulty difficulty) {
        return challengeValues[(int)difficulty].maxTurns;
    }
    public int GetRequiredHealthPercent(EDungeonDifficulty difficulty) {
        return challengeValues[(int)difficulty].requiredHealthPercent;
    }

    [System.Serializable]
    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
    public class RewardSettings {
        /// <summary>
        /// Only rewardId is written to JSON; OnValidate copies the referenced container's Id into
        /// rewardId whenever the two differ.
        /// </summary>
        public RuntimeGameObjectReference reward;
        [Newtonsoft.Json.JsonProperty]
        public string rewardId;
        [Newtonsoft.Json.JsonProperty]
        public int quantity;
        [Newtonsoft.Json.JsonProperty]
        public float dropRate;
    }

    [System.Serializable]
    [Newtonsoft.Json.JsonConverter(typeof(FlattenConverter<RewardsInfo, List<RewardSettings>>), "settings")]
    public class RewardsInfo {
        public List<RewardSettings> settings = new List<RewardSettings>();
    }

    [AdvancedInspector.Collection(typeof(EDungeonDifficulty))]
    [Newtonsoft.Json.JsonProperty]
    [Newtonsoft.Json.JsonConverter(typeof(ListToDictionaryConverter<EDungeonDifficulty, RewardsInfo>))]
    public List<RewardsInfo> firstCompletionRewards = new List<RewardsInfo>();

    [AdvancedInspector.Collection(typeof(EDungeonDifficulty))]
    [Newtonsoft.Json.JsonProperty]
    [Newtonsoft.Json.JsonConverter(typeof(ListToDictionaryConverter<EDungeonDifficulty, RewardsInfo>))]
    public List<RewardsInfo> guaranteedRewards = new List<RewardsInfo>();

    [AdvancedInspector.Collection(typeof(EDungeonDifficulty))]
    [Newtonsoft.Json.JsonProperty]
    [Newtonsoft.Json.JsonConverter(typeof(ListToDictionaryConverter<EDungeonDifficulty, RewardsInfo>))]
    public List<RewardsInfo> possibleRewards = new List<RewardsInfo>();

    [AdvancedInspector.Collection(typeof(EDungeonDifficulty))]
    [Newtonsoft.Json.JsonProperty]
    [Newtonsoft.Json.JsonConverter(typeof(ListToDictionaryConverter<EDungeonDifficulty, RewardsInfo>))]
    public List<RewardsInfo> premiumRewards = new List<RewardsInfo>();

    public string DungeonNameElite {
        // Gives the same text DungeonNameWithDifficulty returns for ELITE.
        get { return dungeonName.Localise() + " (" + "QS_ELITE".Localise() + ")"; }
    }


    public string DungeonNameWithDifficulty(EDungeonDifficulty difficulty) {
        if(difficulty == EDungeonDifficulty.NORMAL) {
            return dungeonName.Localise();
        }

        // Builds the localisation key from the enum name, so ELITE becomes "QS_ELITE" and EPIC
        // becomes "QS_EPIC"; renaming an enum member changes the key looked up.
        string difficultyName = String.Format("QS_{0}", difficulty.ToString().ToUpperInvariant());
        return dungeonName.Localise() + " (" + difficultyName.Localise() + ")";
    }


    /// <summary>
    /// Example: level 10 with difficultyOffsets of 0, 5 and 12 gives 15 for ELITE and 22 for EPIC.
    /// </summary>
    public int GetDifficultyLevel(EDungeonDifficulty difficulty = EDungeonDifficulty.NORMAL) {
        return level + difficultyOffsets[(int)difficulty];
    }

    public int GetRewardLevel(EDungeonDifficulty difficulty = EDungeonDifficulty.NORMAL) {
        return level + rewardOffsets[(int)difficulty];
    }

    [AdvancedInspector.Inspect(Priority = -1)]
    [Newtonsoft.Json.JsonProperty]
    public bool overrideScene;

    [AdvancedInspector.Inspect("OverrideScene", Priority = -1)]
    [Newtonsoft.Json.JsonProperty]
    public string sceneName;

    private bool OverrideScene() { return overrideScene; }


    [AdvancedInspector.Inspect(Priority = -1)]
    [Newtonsoft.Json.JsonProperty]
    public bool overrideEnvironmentTheme;

    [AdvancedInspector.Inspect("OverrideEnvironmentTheme", Priority = -1)]
    [Newtonsoft.Json.JsonProperty("environmentThemeId")]
    [Newtonsoft.Json.JsonConverter(typeof(ConfigResourceConverter))]
    public EnvironmentTheme environmentTheme;

    private bool OverrideEnvironmentTheme() { return overrideEnvironmentTheme; }

    [HideInInspector]
    [Newtonsoft.Json.JsonProperty]
    [Newtonsoft.Json.JsonConverter(typeof(ConfigResourceListConverter))]
    public List<DungeonRewards> normalRewards;
    [HideInInspector]
    [Newtonsoft.Json.JsonProperty]
    [Newtonsoft.Json.JsonConverter(typeof(ConfigResourceListConverter))]
    public List<DungeonRewards> eliteRewards;
    [HideInInspector]
    [Newtonsoft.Json.JsonProperty]
    [Newtonsoft.Json.JsonConverter(typeof(ConfigResourceListConverter))]
    public List<DungeonRewards> epicRewards;

    /// <summary>
    /// Builds two icon lists for the current DungeonFlow difficulty: plain sprites for feeder
    /// cards, grouped material rewards and previewable materials, and on-demand sprites for
    /// individual materials.
    /// </summary>
    public KeyValuePair<List<Sprite>, List<OnDemandSprite>> RewardIcons {
        get {
            var imagesForCrafting = new List<Sprite>();
            var iconsForCrafting = new List<OnDemandSprite>();
            var rewards = GetComponents<Reward>();
            var feederCardRewards = GetRewards<FeederCardReward>(Singleton<DungeonFlow>.Instance.Difficulty);
            foreach (var feederCardReward in feederCardRewards) {
                foreach (var feederCard in feederCardReward.Rewards) {
                    // The small icon is looked up by the card element's integer value, and
                    // elements without an assigned icon add nothing.
                    if (SingletonConfig<Globals>.Instance.feederCardSmallIcons[(int)feederCard.Element]) {
                        imagesForCrafting.Add(SingletonConfig<Globals>.Instance.feederCardSmallIcons[(int)feederCard.Element]);
                    }
                }
            }
            var materialRewards = GetRewards<CraftingMaterialReward>(Singleton<DungeonFlow>.Instance.Difficulty);
            var processedMaterials = new List<string>();
            foreach (var materialReward in materialRewards) {
                // A reward flagged this way shows one summary sprite instead of one icon per
                // material it contains.
                if (materialReward.dontShowIndividualMaterials) {
                    imagesForCrafting.Add(materialReward.SmallSprite);
                } else {
                    foreach (var material in materialReward.Rewards) {
                        // Skips missing materials and any material Id already seen, so a material
                        // offered by several rewards shows one icon.
                        if (material && !processedMaterials.Contains(material.Id)) {
                            processedMaterials.Add(material.Id);
                            iconsForCrafting.Add(material.onDemandUISprite);
                        }
                    }
                }
            }

            var previewableMaterialRewards = GetRewards<PreviewableCraftingMaterialReward>(Singleton<DungeonFlow>.Instance.Difficulty);
            foreach (var materialReward in previewableMaterialRewards) {
                imagesForCrafting.Add(materialReward.SmallSprite);
            }
            // Removes repeated sprites, for example two feeder cards of the same element adding
            // the same icon.
            imagesForCrafting = imagesForCrafting.Distinct().ToList();
            return new KeyValuePair<List<Sprite>, List<OnDemandSprite>>(imagesForCrafting, iconsForCrafting);
        }
    }

    /// <summary>
    /// Maps a difficulty to its DungeonRewards list; any value beyond the three known ones logs an
    /// error and yields null.
    /// </summary>
    private List<DungeonRewards> GetDifficultyRewards(EDungeonDifficulty difficulty) {
        switch (difficulty) {
            case EDungeonDifficulty.NORMAL:
                return normalRewards;
            case EDungeonDifficulty.ELITE:
                return eliteRewards;
            case EDungeonDifficulty.EPIC:
                return epicRewards;
            default:
                Debug.LogError("The code hasn't been updated to handle difficulty you're looking for (" + difficulty + ")", this);
                break;
        }
        return null;
    }

    /// <summary>
    /// Moves Fame rewards ahead of all others; List.Sort is not stable, so the order among Fame
    /// rewards, and among the rest, may differ from GetRewards.
    /// </summary>
    public List<Reward> GetSortedRewards(EDungeonDifficulty difficulty) {
        var rewards = GetRewards<Reward>(difficulty);
        rewards.Sort((x, y) => {
            if (x.rewardType == Reward.RewardType.Fame && y.rewardType != Reward.RewardType.Fame) {
                return -1;
            }
            if (x.rewardType != Reward.RewardType.Fame && y.rewardType == Reward.RewardType.Fame) {
                return 1;
            }
            return 0;
        });
        return rewards;
    }

    /// <summary>
    /// Components from the difficulty's containers come first, skipping missing containers,
    /// followed by components on this dungeon itself, which are returned for every difficulty.
    /// </summary>
    public List<T> GetRewards<T>(EDungeonDifficulty difficulty) {

        var rewards = new List<T>();

        var difficultyRewards = GetDifficultyRewards(difficulty);

        foreach (var rewardContainer in difficultyRewards) {
            if (rewardContainer) {
                rewards.AddRange(rewardContainer.GetComponents<T>());
            }
        }

        rewards.AddRange(GetComponents<T>());
        return rewards;
    }

    [AdvancedInspector.Inspect(Priority = -1)]
    [Newtonsoft.Json.JsonProperty]
    public MultiplayerMode multiplayerMode;
    /// <summary>
    /// The integer values matter: GetTeamSize returns SinglePlayer, TwoPlayers and ThreePlayers as
    /// 1, 2 and 3.
    /// </summary>
    public enum MultiplayerMode {
        Default,
        SinglePlayer,
        TwoPlayers,
        ThreePlayers,
    }

    [AdvancedInspector.Inspect(Priority = -1)]
    [Newtonsoft.Json.JsonProperty]
    public AttackOrder attackOrder;
    public enum AttackOrder {
        Default,
        CreaturesBeforeHero,
    }

    /// <summary>
    /// Copies challengeValues into the two serialized lists before the base export runs, so the
    /// exported data carries the current values.
    /// </summary>
    public override void OnBeforeExportConfig() {
        maxTurns = new List<int>();
        requiredHealthPercent = new List<int>();
        foreach (var val in challengeValues) {
            maxTurns.Add(val.maxTurns);
            requiredHealthPercent.Add(val.requiredHealthPercent);
        }
        base.OnBeforeExportConfig();
    }

    /// <summary>
    /// The lists are read only after the base load has run; requiredHealthPercent needs at least as
    /// many entries as maxTurns, and the rebuilt array takes the length of maxTurns.
    /// </summary>
    public override void LoadConfig(string s) {
        base.LoadConfig(s);

        challengeValues = new ChallengeValues[maxTurns.Count];
        for (int i = 0; i < maxTurns.Count; i++) {
            challengeValues[i] = new ChallengeValues(maxTurns[i], requiredHealthPercent[i]);
        }
    }

    public virtual void OnValidate() {
        var dirty = false;
        // Gathers all four reward lists so every RewardSettings entry is checked against its
        // referenced object.
        var allRewards = new List<RewardsInfo>(guaranteedRewards);
        allRewards.AddRange(possibleRewards);
        allRewards.AddRange(premiumRewards);
        allRewards.AddRange(firstCompletionRewards);
        foreach (var rewardInfo in allRewards) {
            foreach (var reward in rewardInfo.settings) {
                if (reward.reward != null && reward.reward.Reference != null) {
                    // A referenced object without a RewardContainer is only reported, and its
                    // rewardId is left as it was.
                    if (reward.reward.Reference.GetComponent<RewardContainer>() == null) {
                        Debug.LogError("A non reward container object was added as a reward");
                    } else if (reward.rewardId != reward.reward.Reference.GetComponent<RewardContainer>().Id) {
                        reward.rewardId = reward.reward.Reference.GetComponent<RewardContainer>().Id;
                        dirty = true;
                    }
                }
            }
        }

        if (dirty) {
        }
    }

    /// <summary>
    /// Reads only components on this dungeon, not the per-difficulty containers, and scores each at
    /// the base level; no matching reward type gives 0.
    /// </summary>
    public int GetRewardAmount(Reward.RewardType rewardType) {
        var rewards = GetComponents<Reward>();
        return rewards.Where(x => x.rewardType == rewardType).Sum(x => x.GetReward(level));
    }

    /// <summary>
    /// Minimum and maximum enemy level; by default both equal the dungeon level, and subclasses can
    /// widen it.
    /// </summary>
    public virtual KeyValuePair<int, int> EnemiesLevelRange {
        get { return new KeyValuePair<int, int>(level, level); }
    }

    public virtual bool ContainsMonster(MonsterInfo.MonsterInfoData data) {
        return false;
    }

    /// <summary>
    /// Appends to result every combatant that a summon or swap effect on the combatant's cards or
    /// limit break card can bring in, including effects on inactive children; the combatant itself
    /// is not added and repeats are kept.
    /// </summary>
    public static void AddPrefabsFromCards(ref List<Combatant> result, Combatant combatant) {
        foreach (var card in combatant.CardPrefabs) {
            var summons = card.GetComponentsInChildren<SummonCombatant>(true);
            foreach (var s in summons) {
                if (s.Combatant) {
                    result.Add(s.Combatant);
                }
            }
            var swaps = card.GetComponentsInChildren<SwapCombatant>(true);
            foreach (var s in swaps) {
                if (s.Combatant) {
                    result.Add(s.Combatant);
                }
            }
        }
        if (combatant.LimitBreakCardPrefab) {
            var summons = combatant.LimitBreakCardPrefab.GetComponentsInChildren<SummonCombatant>(true);
            foreach (var s in summons) {
                if (s.Combatant) {
                    result.Add(s.Combatant);
                }
            }
            var swaps = combatant.LimitBreakCardPrefab.GetComponentsInChildren<SwapCombatant>(true);
            foreach (var s in swaps) {
                if (s.Combatant) {
                    result.Add(s.Combatant);
                }
            }
        }
    }

    public bool ContainsMaterial(CraftingMaterial material, EDungeonDifficulty difficulty) {
        // The answer comes from the sequence this dungeon belongs to; a dungeon outside any
        // sequence never contains the material.
        var sequence = SingletonConfig<DungeonManager>.Instance.GetSequence(this);
        if (sequence) {
            return sequence.ContainsMaterialReward(material, difficulty);
        }
        return false;
    }

    public bool ContainsWildcard(Wildcard wildcard, EDungeonDifficulty difficulty) {
        var sequence = SingletonConfig<DungeonManager>.Instance.GetSequence(this);
        if (sequence) {
            return sequence.ContainsWildcardReward(wildcard, difficulty);
        }
        return false;
    }

    public bool ContainsFeederCard(GoToRelevantDungeonUI.FeederCardRequirements requirements, EDungeonDifficulty difficulty) {
        // Returns true at the first drop entry that matches; without a specific rarity any drop
        // entry counts, and rewards with no drop entries never do.
        var allEnemyUnlocks = GetRewards<FeederCardReward>(difficulty);

        foreach (var unlock in allEnemyUnlocks) {
            foreach (var drop in unlock.dropRates) {
                if (requirements.SpecificRarity) {
                    if (drop.reward.rarity == requirements.Rarity) {
                        return true;
                    }
                } else {
                    return true;
                }
            }
        }
        return false;
    }

    public bool IsChallengeDungeon {
        get {
            var sequence = SingletonConfig<DungeonManager>.Instance.GetSequence(this);
            return sequence != null && sequence.IsChallengeDungeonSequence;
        }
    }

    public int GetTeamSize(MultiplayerMode sequenceMode) {

        // The dungeon's own mode wins unless it is Default, in which case the sequence's mode is
        // used; example: dungeon Default, sequence ThreePlayers gives 3, and both Default gives 2.
        var mode = multiplayerMode == MultiplayerMode.Default ? sequenceMode : multiplayerMode;

        if (mode == MultiplayerMode.Default) {
            return 2;
        }
        return (int)mode;
    }

    /// <summary>
    /// Returns null when the list has no slot for the difficulty, the slot or its settings are
    /// null, or no entry has the id; example: two slots asked for EPIC, index 2, gives null. With
    /// duplicate ids the first match is returned.
    /// </summary>
    public RewardSettings GetGuaranteedRewardInfo(EDungeonDifficulty difficulty, string rewardId) {
        if (guaranteedRewards == null || guaranteedRewards.Count <= (int)difficulty) {
            return null;
        }
        if (guaranteedRewards[(int)difficulty] == null || guaranteedRewards[(int)difficulty].settings == null) {
            return null;
        }
        var index = guaranteedRewards[(int)difficulty].settings.FindIndex(x => x.rewardId == rewardId);
        if (index < 0) {
            return null;
        }
        return guaranteedRewards[(int)difficulty].settings[index];
    }

    /// <summary>
    /// Same lookup rules as GetGuaranteedRewardInfo, applied to possibleRewards.
    /// </summary>
    public RewardSettings GetPossibleRewardInfo(EDungeonDifficulty difficulty, string rewardId) {
        if (possibleRewards == null || possibleRewards.Count <= (int)difficulty) {
            return null;
        }
        if (possibleRewards[(int)difficulty] == null || possibleRewards[(int)difficulty].settings == null) {
            return null;
        }
        var index = possibleRewards[(int)difficulty].settings.FindIndex(x => x.rewardId == rewardId);
        if (index < 0) {
            return null;
        }
        return possibleRewards[(int)difficulty].settings[index];
    }

    /// <summary>
    /// Same lookup rules as GetGuaranteedRewardInfo, applied to premiumRewards.
    /// </summary>
    public RewardSettings GetPremiumRewardInfo(EDungeonDifficulty difficulty, string rewardId) {
        if (premiumRewards == null || premiumRewards.Count <= (int)difficulty) {
            return null;
        }
        if (premiumRewards[(int)difficulty] == null || premiumRewards[(int)difficulty].settings == null) {
            return null;
        }
        var index = premiumRewards[(int)difficulty].settings.FindIndex(x => x.rewardId == rewardId);
        if (index < 0) {
            return null;
        }
        return premiumRewards[(int)difficulty].settings[index];
    }

    /// <summary>
    /// Same lookup rules as GetGuaranteedRewardInfo, applied to firstCompletionRewards.
    /// </summary>
    public RewardSettings GetFirstCompletionRewardInfo(EDungeonDifficulty difficulty, string rewardId) {
        if (firstCompletionRewards == null || firstCompletionRewards.Count <= (int)difficulty) {
            return null;
        }
        if (firstCompletionRewards[(int)difficulty] == null || firstCompletionRewards[(int)difficulty].settings == null) {
            return null;
        }
        var index = firstCompletionRewards[(int)difficulty].settings.FindIndex(x => x.rewardId == rewardId);
        if (index < 0) {
            return null;
        }
        return firstCompletionRewards[(int)difficulty].settings[index];
    }

    public class DungeonReward {
        public string rewardContainerId;
        public int quantity;
        public string randomRewardId;
        public List<Card.CardPersistence> addedCards;
    }

    /// <summary>
    /// The values 0, 1 and 2 index every per-difficulty list and array here, so reordering or
    /// inserting members shifts which data each difficulty reads.
    /// </summary>
    public enum EDungeonDifficulty {
        NORMAL,
        ELITE,
        EPIC
    }
}
