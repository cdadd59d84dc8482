using Newtonsoft.Json;

/// <summary>
/// One Pit event: its dates and the ranked reward tiers paid out when it ends.
/// </summary>
public class PitEvent : TimedResource
{
	[JsonProperty("rankedRewardsId"), JsonConverter(typeof(ConfigResourceConverter))]
	public RankedRewards RankedRewards;
}
