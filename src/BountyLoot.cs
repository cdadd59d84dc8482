/*
 * Holds the global bounty tuning loaded from JSON: the bonus-loot cap and level-banded
 * percentages, the refresh cost and interval, the bonus reward pools, the onboarding steps and
 * bounty, and the maximum number of bounties. The reward pools, onboarding steps and onboarding
 * bounty are resolved from IDs by the resource converters. The file holds only data, with no
 * logic.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

public class BountyLoot : SingletonConfig<BountyLoot>
{
	[JsonProperty("maximumBonusLootPercentage")]
	public float MaximumBonusLootPercentage;
	[JsonProperty("refreshBountiesCost")]
	public int RefreshBountiesCost;
	[JsonProperty("bonusLootPercentageRanges")]
	public List<BonusLootPercentageRange> BonusLootPercentageRanges;
    [JsonProperty("bonusLootRewardPoolIds"), JsonConverter(typeof(ConfigResourceListConverter))]
    public List<BountyRewardPool> BonusLootRewardPools;
    [JsonProperty("bountyOnboardingStepId"), JsonConverter(typeof(ConfigResourceConverter))]
    public Onboarding.OnboardingStep BountyOnboardingStep;
    [JsonProperty("bountyCollectOnboardingStepId"), JsonConverter(typeof(ConfigResourceConverter))]
    public Onboarding.OnboardingStep BountyCollectOnboardingStep;
    [JsonProperty("onboardingBountyId"), JsonConverter(typeof(ConfigResourceConverter))]
    public Bounty OnboardingBounty;

	[JsonProperty("bonusLootVideoPercentage")]
	public float BonusLootVideoPercentage;

    [JsonProperty("bountyRefresh")]
    public long BountyRefresh;

    [JsonProperty("maximumNumberOfBounties")]
    public int MaximumNumberOfBounties;

    /// <summary>
    /// These fields have no JsonProperty names, so Newtonsoft reads them by their field names. Each
    /// range is meant to pair a band of levels with a bonus-loot percentage.
    /// </summary>
    [System.Serializable]
	public class BonusLootPercentageRange
	{
		public int minimumLevel;
		public int maximumLevel;
		public int bonusLootPercentage;
	}
}
