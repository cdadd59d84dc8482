/*
 * A bounty definition loaded from JSON. Duration and Cooldown round-trip through private
 * second-count fields. OnBeforeExportConfig writes the seconds into those fields, and LoadConfig
 * turns them back into TimeSpans. The nested classes are plain data shapes for an active bounty, a
 * per-archetype cooldown and a begin request.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

public class Bounty : ConfigResource
{
	[JsonProperty("title")]
	public string Title;
	[JsonProperty("subtitle")]
	public string Subtitle;
	[JsonProperty("elements")]
	public List<Card.ECardElement> Elements;
	[JsonProperty("numberOfHeroesRequired")]
	public int NumberOfHeroesRequired;
	[JsonProperty("rarity")]
	public int Rarity;
    [JsonProperty("guaranteedRewardId"), JsonConverter(typeof(ConfigResourceConverter))]
    public RewardContainer GuaranteedReward;

    public Duration Duration;
	/// <summary>
	/// This holds seconds. For example, 3600 loads as a one-hour Timeframe.
	/// </summary>
	[JsonProperty] private long duration;

	public Duration Cooldown;
	[JsonProperty] private long cooldown;
	[JsonProperty("bonusLootRewardPoolId"), JsonConverter(typeof(ConfigResourceConverter))]
	public BountyRewardPool BonusLootRewardPool;

    public override void OnBeforeExportConfig()
    {
		// The fields are filled before the base call, so any export it triggers sees the current
		// durations.
		duration = Duration.TimeInSeconds;
		cooldown = Cooldown.TimeInSeconds;
        base.OnBeforeExportConfig();
    }

    public override void LoadConfig(string s)
	{
		base.LoadConfig(s);
		// This runs after base.LoadConfig so that the conversion reads the loaded second counts.
		Duration.Timeframe = TimeSpan.FromSeconds(duration);
		Cooldown.Timeframe = TimeSpan.FromSeconds(cooldown);
	}

	public class ActiveBountyData
	{
		public string bountyId;
		public long startTime;
		public List<string> archetypeIds;
		public int bonusLootPercentage;
	}

	public class BountyArchetypeCooldown
	{
		public string archetypeId;
		public long cooldownStartTime;
		public long cooldownDuration;
	}

	public class BeginBountyData
	{
		public string bountyId;
		public List<string> archetypeIds;
	}
}
