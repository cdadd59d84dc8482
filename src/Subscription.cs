/*
 * Configures a purchasable subscription: its duration, how often a reward is collected, the reward
 * itself and a stamina bonus. The TimeSpan fields are mirrored into plain seconds so that Unity
 * serialization and JSON config can store them, and they are rebuilt after loading. Gem totals
 * come from Reward components on the same object and from the collection reward.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using System;
using AdvancedInspector;
using Newtonsoft.Json;

public class Subscription : ConfigResource, ISerializationCallbackReceiver {

	[SerializeField, HideInInspector, JsonProperty]
	private double durationSeconds;
	[Inspect]
	private TimeSpan duration;
	
	[SerializeField, HideInInspector, JsonProperty]
	private double collectionIntervalSeconds;
	[Inspect]
	private TimeSpan collectionInterval;

	[Inspect]
	private GameObject collectionUI;
	
	[SerializeField, JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	private RewardContainer collectionReward;
	
	[SerializeField, JsonProperty]
	private int maxStaminaBonusPercentage;

	/// <summary>
	/// Gives only the whole-days part of the duration. For example, 36 hours gives 1.
	/// </summary>
	public int DurationDays { get { return duration.Days; } }
	
	public RewardContainer CollectionReward { get { return collectionReward; } }
	public int MaxStaminaBonusPercentage { get { return maxStaminaBonusPercentage; } }

	/// <summary>
	/// TimeSpan is stored as seconds before saving and rebuilt after loading.
	/// </summary>
	public void OnBeforeSerialize()
	{
		durationSeconds = duration.TotalSeconds;
		collectionIntervalSeconds = collectionInterval.TotalSeconds;
	}
	public void OnAfterDeserialize()
	{
		duration = TimeSpan.FromSeconds(durationSeconds);
		collectionInterval = TimeSpan.FromSeconds(collectionIntervalSeconds);
	}
	
	public override void LoadConfig(string s)
	{
		base.LoadConfig(s);
		// The JSON config fills only the seconds fields, so the TimeSpans have to be rebuilt from
		// them here.
		OnAfterDeserialize();
	}
	
	/// <summary>
	/// Adds up every Gems-type Reward component on this object. It returns 0 when there are none.
	/// </summary>
	public int GetInitialGems()
    {
		List<Reward> gems = GetComponents<Reward>().ToList().FindAll(x => x.rewardType == Reward.RewardType.Gems);
		int gem_TotalAmount = 0;
		foreach(Reward r in gems)
        {
			gem_TotalAmount += r.GetReward();
        }

		return gem_TotalAmount;
	}
	
	public int GetCollectionGems()
	{
		return collectionReward.basicReward.GetReward();
	}
}
