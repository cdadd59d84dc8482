/*
 * Holds one guild war event's JSON-loaded settings and maps leaderboard ranks to reward tiers and
 * back. InstantiateRewards clones the configured tier objects under this object, and every tier
 * query reads only those clones, so it must run first; Awake leaves the list empty. Percentage
 * tiers are sized from the controller's current count of signed-up guilds, so their rank ranges
 * shift as that count changes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class GuildWarEvent : TimedResource
{
	[JsonProperty]
	public string eventName;

	[JsonProperty]
	public int minPlayersGuild;

	[JsonProperty]
	public GuildWarController.Intensity intensity;

	[JsonProperty]
	public Int64 warDurationSeconds;

	[JsonProperty]
	public Int64 cooldownSeconds;

	[JsonProperty]
	public Int64 cooldownAfterEndSeconds;

	[JsonProperty]
	public Card.ECardElement eventElement;

	[JsonProperty]
	public int elementBuff;

	[JsonProperty("eventBragId"), JsonConverter(typeof(ConfigResourceConverter))]
	public BragBase eventBrag;

	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	public Card bragCard;

	[JsonProperty]
	public int bragCardBonusPointsPercentage;

	[JsonProperty]
	public int pointsForBragCompletion;

	[JsonProperty]
	public int maximumPurchasableBattleKeys;
	[JsonProperty]
	public int maximumBragBattleKeysAwardable;
	[JsonProperty]
	public int battleKeyRefillCount;

	[JsonProperty("rewardTierIds"), SerializeField, JsonConverter(typeof(ConfigResourceListConverter))]
	private List<GuildWarEventRewardsTier> rewardTiers;

	[JsonProperty("id")]
	private string JsonId
	{
		get{ return Id; }
	}

	public List<GuildWarEventRewardsTier> RewardTiers { get; set; }

	protected override void Awake()
	{
		base.Awake();
		// With an empty list the queries fall back: GetBestReward gives null,
		// GetNumberOfRanksForTier gives 0, and GetTierForRank and GetRankForTier give -1.
		RewardTiers = new List<GuildWarEventRewardsTier>();
	}

	public void InstantiateRewards()
	{
		RewardTiers = new List<GuildWarEventRewardsTier>();
		foreach (GuildWarEventRewardsTier t in rewardTiers) {
			// Each configured tier is cloned and parented here without keeping its world position,
			// and the clones are kept in config order.
			GameObject go = (GameObject)UnityEngine.Object.Instantiate (t.gameObject);
			go.transform.SetParent (transform, false);
			RewardTiers.Add (go.GetComponent<GuildWarEventRewardsTier> ());
		}
	}

	public RewardContainer GetBestReward()
	{
		if (RewardTiers.Count == 0) {
			return null;
		}
		// Tier 0 is taken as the one holding the best reward.
		return RewardTiers [0].GetBestReward ();
	}

	public GuildWarEventRewardsTier GetRelevantRewardsTier(int tier)
	{
		if (RewardTiers.Count == 0 || tier < 0 || tier >= RewardTiers.Count) {
			return null;
		}
		return RewardTiers [tier];
	}

	/*
	 * Returns the number of ranks that are expected to be in a rewards tier. For percentage tiers
	 * this is calculated from the number of signed up guilds.
	 * */
	public int GetNumberOfRanksForTier(int tier)
	{
		if (tier >= RewardTiers.Count || tier < 0) {
			return 0;
		}
		GuildWarEventRewardsTier current = RewardTiers [tier];
		if (current.IsPercentage()) {
			int numSignedGuilds = SingletonConfig<GuildWarController>.Instance.NumSignedUpGuilds;
			float minRankFloat = (current.minPercentage / 100.0f) * numSignedGuilds;
			float maxRankFloat = (current.maxPercentage / 100.0f) * numSignedGuilds;
			// Truncation happens after the subtraction: with 40 guilds and a tier of 10% to 25%,
			// the bounds are 4 and 10, giving 7 ranks.
			return (int)(maxRankFloat - minRankFloat) + 1;
		} else {
			return current.maxRank - current.minRank + 1;
		}
	}

	public int GetTierForRank(int rank)
	{
		// Callers pass a zero-based rank, and tier bounds are one-based.
		rank++;
		int minFromNow = 0;
		int maxFromNow = 0;
		for (int i = 0; i < RewardTiers.Count; i++) {
			GuildWarEventRewardsTier tier = RewardTiers [i];
			if (tier.isPercentage) {
				// Midpoints round up: 25 guilds at 10% is 2.5, which becomes 3. If the rounded
				// bound does not pass the previous maximum, the earlier range is kept, so a rank
				// can match an earlier range again.
				int calc = (int)Math.Round (tier.maxPercentage * SingletonConfig<GuildWarController>.Instance.NumSignedUpGuilds / 100.0f, MidpointRounding.AwayFromZero);
				if (calc > maxFromNow) {
					minFromNow = maxFromNow + 1;
					maxFromNow = calc;
				}
			} else {
				minFromNow = tier.minRank;
				maxFromNow = tier.maxRank;
			}
			if (minFromNow <= rank && rank <= maxFromNow) {
				return i;
			}
		}

		// Ranks past every tier fall into the last tier.
		return RewardTiers.Count - 1;
	}

	public int GetRankForTier(int tierIndex)
	{
		int minFromNow = 0;
		int maxFromNow = 0;
		for (int i = 0; i < RewardTiers.Count; i++) {
			GuildWarEventRewardsTier tier = RewardTiers [i];
			if (tier.isPercentage) {
				int calc = (int)Math.Round (tier.maxPercentage * SingletonConfig<GuildWarController>.Instance.NumSignedUpGuilds / 100.0f, MidpointRounding.AwayFromZero);
				if (calc > maxFromNow) {
					minFromNow = maxFromNow + 1;
					maxFromNow = calc;
				} else if (tierIndex == i) {
					// Percentage tiers with no value for x players
					return -1;
				}
			} else {
				minFromNow = tier.minRank;
				maxFromNow = tier.maxRank;
			}

			if (tierIndex == i) {
				// This gives the tier's first rank as a zero-based value, the reverse of the shift
				// in GetTierForRank.
				return minFromNow - 1;
			}
		}

		return -1;
	}

	public int GetNumberOfTiers()
	{
		return RewardTiers.Count;
	}

	public double EventDurationSeconds {
		get {
			// Includes fractional seconds, and is negative if the end comes before the start.
			return (endDate - startDate).TotalSeconds;
		}
	}
}
