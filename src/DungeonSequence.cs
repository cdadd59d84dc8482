/*
 * Holds one configured chain of dungeons, loaded through Json.NET: stamina costs per difficulty,
 * what locks the chain, its element and colours, the ordered dungeon list and reward tables for
 * each difficulty. Its methods find a dungeon's place in `dungeons` to build numbers, Roman
 * numerals and display names. They pick the player's current dungeon from progress in `Session`.
 * They also merge one difficulty's reward lists for the `Contains*Reward` checks. Every reward
 * table is indexed by casting `EDungeonDifficulty` to int, so list order must follow that enum's
 * order.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using AdvancedInspector;

public class DungeonSequence : ConfigResource
{
	[JsonProperty]
	public string dungeonSequenceName;

	[JsonProperty]
	public DungeonBase.MultiplayerMode multiplayerMode;

	[JsonProperty]
	public int staminaCost;

	[JsonProperty]
	public int eliteStaminaCost;
	
	[JsonProperty]
	public int epicStaminaCost;

	[JsonProperty]
	[JsonConverter(typeof(ConfigResourceConverter))]
	public DungeonBase dungeonLock;


	[JsonProperty]
	[JsonConverter(typeof(ConfigResourceConverter))]
	public Onboarding.OnboardingStep stepClose;

	[JsonProperty]
	[JsonConverter(typeof(StringEnumConverter))]
	public Card.ECardElement element;

	[JsonProperty]
	public bool amethystSequence;

	[JsonProperty]
	public bool lockHighestDifficulty;

	// Colours used in various UI elements
	[JsonProperty]
	public bool useOwnColour;
	/// <summary>
	/// Names the private `UseOwnColour` method below, which just returns `useOwnColour`, as the
	/// condition for showing these colours in the inspector. Neither colour has a `JsonProperty`.
	/// </summary>
	[Inspect("UseOwnColour")]
	public Color colour;
	[Inspect("UseOwnColour")]
	public Color colourDark;
	[JsonProperty]
	public bool ignoreIntroduction;

	/// <summary>
	/// Covers positions 1 to 20 only. A position outside that range gives an empty string from
	/// `GetRomanNumerals` and falls back to Arabic digits in `GetDisplayName(dungeon, difficulty)`.
	/// </summary>
	private Dictionary<int,string> romans = new Dictionary<int, string>()
	{
		{1, "I"},
		{2, "II"},
		{3, "III"},
		{4, "IV"},
		{5, "V"},
		{6, "VI"},
		{7, "VII"},
		{8, "VIII"},
		{9, "IX"},
		{10, "X"},
		{11, "XI"},
		{12, "XII"},
		{13, "XIII"},
		{14, "XIV"},
		{15, "XV"},
		{16, "XVI"},
		{17, "XVII"},
		{18, "XVIII"},
		{19, "XIX"},
		{20, "XX"},
	};  

	[JsonProperty]
	public int starsLock;

	// Rewards
	[System.Serializable]
	[JsonConverter( typeof( FlattenConverter<DungeonSequenceRewards, List<RewardContainer>>), "rewards")]
	public class DungeonSequenceRewards
	{
		/// <summary>
		/// Each instance holds one difficulty's rewards, so that the per-difficulty tables below
		/// are lists of these wrappers. The wrapper's converter is given the member name `rewards`.
		/// </summary>
		[JsonProperty(ItemConverterType = typeof(ConfigResourceConverter))]
		[JsonConverter(typeof(ConfigResourceConverter))]
		public List<RewardContainer> rewards = new List<RewardContainer>();
	}

	/// <summary>
	/// Entry i holds the rewards for the difficulty whose enum value is i.
	/// `ListToDictionaryConverter` maps between this list and a difficulty-keyed form.
	/// </summary>
	[Collection(typeof(DungeonBase.EDungeonDifficulty))]
	[JsonProperty(ItemConverterType = typeof(ConfigResourceConverter))]
	[JsonConverter(typeof(ListToDictionaryConverter<DungeonBase.EDungeonDifficulty, DungeonSequenceRewards>))]
	[ExportOnly]
	public List<DungeonSequenceRewards> firstCompletionRewards;
	
	[Collection(typeof(DungeonBase.EDungeonDifficulty))]
	[JsonProperty(ItemConverterType = typeof(ConfigResourceConverter))]
	[JsonConverter(typeof(ListToDictionaryConverter<DungeonBase.EDungeonDifficulty, DungeonSequenceRewards>))]
	[ExportOnly]
	public List<DungeonSequenceRewards> guaranteedRewards;


	[Collection(typeof(DungeonBase.EDungeonDifficulty))]
	[JsonProperty(ItemConverterType = typeof(ConfigResourceConverter))]
	[JsonConverter(typeof(ListToDictionaryConverter<DungeonBase.EDungeonDifficulty, DungeonSequenceRewards>))]
	[ExportOnly]
	public List<DungeonSequenceRewards> possibleRewards;
	
	[Collection(typeof(DungeonBase.EDungeonDifficulty))]
	[JsonProperty(ItemConverterType = typeof(ConfigResourceConverter))]
	[JsonConverter(typeof(ListToDictionaryConverter<DungeonBase.EDungeonDifficulty, DungeonSequenceRewards>))]
	[ExportOnly]
	public List<DungeonSequenceRewards> premiumRewards;

	[JsonProperty]
	public string sceneName;

	[JsonProperty]
	[JsonConverter(typeof(ConfigResourceListConverter))]
	public List<DungeonBase> dungeons;


	// Properties
	[JsonProperty]
	public string loreTag
	{
		get
		{
			// A sequence named `X` gets the tag `X_LORE`.
			return dungeonSequenceName + "_LORE";
		}
	}

	private bool UseOwnColour()
	{
		return useOwnColour;
	}


	/// <summary>
	/// Any difficulty other than the three listed costs 0.
	/// </summary>
	public int GetStaminaCost(DungeonBase.EDungeonDifficulty difficulty)
	{
		switch( difficulty )
		{
		case DungeonBase.EDungeonDifficulty.NORMAL:
			return staminaCost;
		case DungeonBase.EDungeonDifficulty.ELITE:
			return eliteStaminaCost;
		case DungeonBase.EDungeonDifficulty.EPIC:
			return epicStaminaCost;
		}
		return 0;
	}

    /// <summary>
    /// Walks `dungeons` in list order and returns the first one the player has not completed. If
    /// all are completed it returns the last. An empty list makes `Last()` throw
    /// `InvalidOperationException`.
    /// </summary>
    public DungeonBase CurrentDungeon
    {
        get
        {
            // return first non-completed dungeon, else return last dungeon
            var iter = dungeons.GetEnumerator();
            while (iter.MoveNext())
            {
                if (!Session.Instance.Player.HasCompletedDungeon(iter.Current))
                    return iter.Current;
            }

            return dungeons.Last();
        }
    }

    /// <summary>
    /// Same walk as `CurrentDungeon`, but the test is having three stars rather than completion.
    /// </summary>
    public DungeonBase GetFirstNonThreeStarred
    {
        get
        {
            // return first dungeon without three stars, else return last dungeon
            var iter = dungeons.GetEnumerator();
            while (iter.MoveNext())
            {
                if (!Session.Instance.Player.HasDungeonStar(iter.Current, DungeonManager.EDungeonStars.THREE))
                    return iter.Current;
            }

            return dungeons.Last();
        }
    }

    public string GetDisplayName()
	{
        return dungeonSequenceName.Localise();
	}

    /// <summary>
    /// Matches by Id and returns a 1-based position as text, so the third dungeon gives "3". A
    /// dungeon not in the list gives an empty string.
    /// </summary>
    public string GetNumeral(DungeonBase dungeon)
    {
        for (var i = 0; i < dungeons.Count; i++)
        {
            if (dungeons[i].Id == dungeon.Id)
                return (i + 1).ToString();
        }

        return string.Empty;
    }

    public string GetRomanNumerals(DungeonBase dungeon)
    {
        // A dungeon that is not found leaves `num` at 0, which has no key in `romans`, so the
        // result is empty. A 21st dungeon is also empty.
        var num = 0;
        for (var i = 0; i < dungeons.Count; i++ ) {
		    if (dungeons[i].Id == dungeon.Id) {
			    num = i + 1;
                break;
		    }
	    }

        return ( romans.ContainsKey(num) ) ? romans[num] : string.Empty;
    }

    public string GetDisplayName(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
	{
		// Unlike the Id-based lookups, `IndexOf` matches by equality. Position 2 gives "II -
		// name", position 25 gives "25 - name", and a missing dungeon gives "0 - name".
		int num = dungeons.IndexOf(dungeon) + 1;

        var dungeonName = dungeon.DungeonNameWithDifficulty(difficulty);
        if (romans.ContainsKey(num))
            return string.Format("{0} - {1}", romans[num], dungeonName);

        return string.Format("{0} - {1}", num, dungeonName);
	}

	public Card.ECardElement GetDominantElement()
	{
		return element;
	}

	public int GetDungeonIndex(DungeonBase d)
	{
		// Finds the entry by Id, then returns that entry's index, or -1 when no entry has the Id.
		var o = dungeons.Find(x => x.Id == d.Id);
		return (o == null) ? -1 : dungeons.IndexOf(o);
	}

	// returns true if this dungeon sequence belongs to the active challenge
	public bool IsChallengeDungeonSequence
	{
		get
		{
            // Short-circuits on a missing `Challenges` instance or no active challenge, then
            // compares that challenge's sequence Id with this one.
            return SingletonConfig<Challenges>.Instance != null && SingletonConfig<Challenges>.Instance.ActiveChallenge != null && SingletonConfig<Challenges>.Instance.ActiveChallenge.DungeonSequence.Id == Id;
		}
	}

	// Rewards
	public List<RewardContainer> GetAllRewards(DungeonBase.EDungeonDifficulty difficulty)
	{
		// Appends guaranteed, then possible, then premium rewards, skipping null or empty lists
		// and keeping duplicates. First-completion rewards are not included. The result may be
		// empty, and each call builds a new list.
		List<RewardContainer> rewards = new List<RewardContainer>();

		// Guaranteed
		List<RewardContainer> temp = GetGuaranteedRewards(difficulty);
		if (temp != null && temp.Count > 0)
		{
			rewards.AddRange(temp);
		}

		// Possible
		temp = GetPossibleRewards(difficulty);
		if (temp != null && temp.Count > 0)
		{
			rewards.AddRange(temp);
		}
		
		// Premium
		temp = GetPremiumRewards(difficulty);
		if (temp != null && temp.Count > 0)
		{
			rewards.AddRange(temp);
		}

		return rewards;
	}

	public List<RewardContainer> GetGuaranteedRewards(DungeonBase.EDungeonDifficulty difficulty)
	{
		// The `Count` check turns a missing table or entry into null instead of an index error.
		// For example, a table with 2 entries serves enum values 0 and 1 and returns null for
		// anything higher. The three getters below use the same rule.
		return (guaranteedRewards != null && guaranteedRewards.Count > (int)difficulty) ? guaranteedRewards[ (int)difficulty ].rewards : null;
	}

	public List<RewardContainer> GetPossibleRewards(DungeonBase.EDungeonDifficulty difficulty)
	{
		return (possibleRewards != null && possibleRewards.Count > (int)difficulty) ? possibleRewards[ (int)difficulty ].rewards : null;
	}

	public List<RewardContainer> GetPremiumRewards(DungeonBase.EDungeonDifficulty difficulty)
	{
		return (premiumRewards != null && premiumRewards.Count > (int)difficulty) ? premiumRewards[ (int)difficulty ].rewards : null;
	}

	public List<RewardContainer> GetFirstCompletionRewards(DungeonBase.EDungeonDifficulty difficulty)
	{
		return (firstCompletionRewards != null && firstCompletionRewards.Count > (int)difficulty) ? firstCompletionRewards[ (int)difficulty ].rewards : null;
	}

    public bool ContainsMaterialReward(CraftingMaterial material, DungeonBase.EDungeonDifficulty difficulty)
    {
        var rewards = GetAllRewards(difficulty);

        // Looks for a basic reward of type `CraftingMaterial` whose material Id equals the
        // argument's. Any index above -1 means a match.
        return (rewards.FindIndex(x => x.IsBasicReward() && x.basicReward != null && x.basicReward.rewardType == Reward.RewardType.CraftingMaterial && x.basicReward.craftingMaterial != null && x.basicReward.craftingMaterial.Id == material.Id) > -1);
    }

    public bool ContainsWildcardReward(Wildcard wildcard, DungeonBase.EDungeonDifficulty difficulty)
    {
        var rewards = GetAllRewards(difficulty);

        // Looks for a wildcard reward with the same Id as the argument.
        return (rewards.FindIndex(x => x.IsWildcard() && x.wildcard != null && x.wildcard.Id == wildcard.Id) > -1);
    }
}
