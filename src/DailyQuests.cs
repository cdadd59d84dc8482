using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The daily quest pool and its rewards per subcategory, plus today's set (quest ids and time left)
/// from the player profile.
/// </summary>
public class DailyQuests : SingletonConfig<DailyQuests>
{
	/// <summary>
	/// Today's set as the player profile holds it: quest ids and the seconds to the next set.
	/// </summary>
	public class DailyQuestsPersistence
	{
		public List<string> easyQuests;
		public List<string> hardQuests;
		public long secondsToNextDailyQuests;
	}

	/// <summary>
	/// The rewards given for collecting a daily quest of one subcategory.
	/// </summary>
	[Serializable]
	public class SubcategoryRewards
	{
		public Quest.ESubcategory subcategory;
		[JsonConverter(typeof(ConfigResourceListConverter))]
		public List<RewardContainer> rewards = new List<RewardContainer>();
	}

	[JsonProperty, JsonConverter(typeof(ConfigResourceListConverter))]
	public List<Quest> quests = new List<Quest>();

	[JsonProperty]
	public List<SubcategoryRewards> rewards = new List<SubcategoryRewards>();

	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	public Onboarding.OnboardingStep onboardingStepRequirement;

	[JsonProperty]
	public bool dailyQuestsActive = true;

	public List<string> todayEasyQuests = new List<string>();
	public List<string> todayHardQuests = new List<string>();
	public float secondsToNextDailyQuests;

	public void Initialise(DailyQuestsPersistence persistence)
	{
		todayEasyQuests = persistence.easyQuests ?? new List<string>();
		todayHardQuests = persistence.hardQuests ?? new List<string>();
		secondsToNextDailyQuests = persistence.secondsToNextDailyQuests;
	}

	void Update()
	{
		secondsToNextDailyQuests = Mathf.Max(0f, secondsToNextDailyQuests - Time.unscaledDeltaTime);
	}

	public Quest GetQuest(string quest_id)
	{
		return quests.Find(x => x.Id == quest_id);
	}

	public List<RewardContainer> GetRewards(Quest.ESubcategory subcategory)
	{
		SubcategoryRewards entry = rewards.Find(x => x.subcategory == subcategory);
		return entry != null ? new List<RewardContainer>(entry.rewards) : new List<RewardContainer>();
	}

	public List<RewardContainer> GetAllRewards()
	{
		List<RewardContainer> all = new List<RewardContainer>();
		rewards.ForEach(x => all.AddRange(x.rewards));
		return all;
	}

	public bool IsActive()
	{
		return dailyQuestsActive && todayEasyQuests.Count > 0
			&& (onboardingStepRequirement == null || Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(onboardingStepRequirement));
	}

	public int GetTotalNumberOfQuests()
	{
		return todayEasyQuests.Count;
	}

	/// <summary>
	/// Collected quests, the ones the QuestManager has recorded as completed.
	/// </summary>
	public int GetNumCompletedQuests()
	{
		return todayEasyQuests.FindAll(x => SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(x)).Count;
	}

	public bool AllQuestsCompleted()
	{
		return GetNumCompletedQuests() >= GetTotalNumberOfQuests();
	}

	List<Quest> TodaysActiveQuests()
	{
		return SingletonConfig<QuestManager>.Instance.ActiveQuests.FindAll(x => todayEasyQuests.Contains(x.Id) || todayHardQuests.Contains(x.Id));
	}

	public bool ThereAreNewQuests()
	{
		return TodaysActiveQuests().Exists(x => !x.Seen);
	}

	public bool ThereAreRewardsToCollect()
	{
		return TodaysActiveQuests().Exists(x => x.Complete);
	}

	/// <summary>
	/// Opens by itself once per set, while the set has unseen quests.
	/// </summary>
	public bool ShouldShowDailyQuests()
	{
		return IsActive() && ThereAreNewQuests() && Singleton<DailyQuestsUI>.Instance != null && !Singleton<DailyQuestsUI>.Instance.IsActive();
	}

	public void ShowUI()
	{
		if (ThereAreNewQuests())
		{
			Singleton<DailyQuestsUI>.Instance.NewRewardsSet();
		}
		else
		{
			Singleton<DailyQuestsUI>.Instance.SeenRewardsSet();
		}
		Singleton<DailyQuestsUI>.Instance.Activate();
	}
}
