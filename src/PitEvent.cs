using Newtonsoft.Json;

// One Pit event: its dates and the ranked reward tiers paid out when it ends.
public class PitEvent : TimedResource
{
	[JsonProperty("rankedRewardsId"), JsonConverter(typeof(ConfigResourceConverter))]
	public RankedRewards RankedRewards;
}
