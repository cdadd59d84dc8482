/*
 * A config resource for one guild war reward tier, read from JSON. isPercentage selects whether
 * the rank bounds or the percentage bounds apply. The tier has a localisable name and a list of
 * rewards.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

public class GuildWarEventRewardsTier : ConfigResource
{
	[JsonProperty]
	public string tierName;

	[AdvancedInspector.Inspect("IsRank")]
	[JsonProperty]
	public int minRank;

	[AdvancedInspector.Inspect("IsRank")]
	[JsonProperty]
	public int maxRank;

	[AdvancedInspector.Inspect("IsPercentage")]
	[JsonProperty]
	public int minPercentage;

	[AdvancedInspector.Inspect("IsPercentage")]
	[JsonProperty]
	public int maxPercentage;

	[JsonProperty]
	public bool isPercentage;

	[JsonProperty("rewardIds")]
	[JsonConverter(typeof(ConfigResourceListConverter))]
	[ExportOnly]
	public List<RewardContainer> rewards;

	public bool IsRank()
	{
		return !isPercentage;
	}

	public bool IsPercentage()
	{
		return isPercentage;
	}

	/// <summary>
	/// Percentage tiers starting at 0 use the one-value bracket with maxPercentage. Rank tiers
	/// print one number when the bounds match (5) or a range otherwise (4 - 10).
	/// </summary>
	public string GetTierSizeString()
	{
		if (isPercentage)
		{
			if (minPercentage == 0)
			{
				return string.Format("GW_REWARD_TIER_BRACKET_01".Localise(), maxPercentage);
			}
			return string.Format("GW_REWARD_TIER_BRACKET_02".Localise(), minPercentage, maxPercentage);
		}
		if (minRank == maxRank)
		{
			return $"{minRank}";
		}
		return $"{minRank} - {maxRank}";
	}

	public string GetTierTitle()
	{
		return tierName.Localise();
	}

	/// <summary>
	/// The first listed reward counts as the best; an empty or null list gives null.
	/// </summary>
	public RewardContainer GetBestReward()
	{
		if (rewards == null || rewards.Count == 0)
		{
			return null;
		}
		return rewards[0];
	}
}
