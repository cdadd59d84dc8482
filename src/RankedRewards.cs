using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Ranked reward tiers from the top down; each tier covers the next tierSize ranks (ranks are
/// zero-based).
/// </summary>
public class RankedRewards : ConfigResource
{
	[JsonProperty("rewardIds"), JsonConverter(typeof(ConfigResourceListConverter))]
	public List<RankedReward> tiers;

	public int GetTierForRank(int rank)
	{
		if (rank < 0)
		{
			return -1;
		}
		int end = 0;
		for (int i = 0; i < tiers.Count; i++)
		{
			end += tiers[i].tierSize;
			if (rank < end)
			{
				return i;
			}
		}
		return tiers.Count;
	}

	public string GetTierSizeString(RankedReward reward)
	{
		int first = 1;
		foreach (RankedReward tier in tiers)
		{
			if (tier.Id == reward.Id)
			{
				return tier.tierSize == 1 ? first.ToString() : string.Format("{0} - {1}", first, first + tier.tierSize - 1);
			}
			first += tier.tierSize;
		}
		return string.Empty;
	}
}
