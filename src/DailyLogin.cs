/*
 * Drives a daily login calendar from configuration plus player progress supplied by the server.
 * Initialise takes the persisted state, schedules a local reminder for when the next bonus is due
 * and starts a countdown. Display checks read that state. Each claim method sends one command and,
 * in the response callback, updates the local state, grants the matching RewardContainer, shows
 * the popup and reschedules the reminder from seconds_to_next_daily_bonus. Days are zero-based
 * indices: the last index (numDaysPerMonth - 1) is the monthly wildcard slot, while
 * specialRewardDays holds one-based day numbers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;
using Newtonsoft.Json.Linq;

public class DailyLogin : SingletonConfig<DailyLogin>
{
	public class DailyLoginPersistence
	{
		public long loginPreviousReward;
		public int currentMonth;
		public int currentDay;
		public List<bool> dailyRewards;
		public List<bool> monthlyRewards;
		public List<int> claimedWildcards;
		public List<string> claimedDailyRewards;
		public bool canCollectReward;
		public long secondsToNextDailyBonus;
	}
	/// <summary>
	/// Set by Initialise, which must run before any member that reads it; the response callbacks
	/// change it in place.
	/// </summary>
	protected DailyLoginPersistence playerInfo;

	public string notificationOwner = "daily_bonus_ready";

	[Header("Monthly Wildcard Reward:")]
	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	public RewardContainer wildcardReward;

	[Header("Rewards:")]
	[JsonProperty("loginRewardIds"), JsonConverter(typeof(ConfigResourceListConverter))]
	public List<RewardContainer> loginRewards;

	[JsonProperty("specialRewardIds"), JsonConverter(typeof(ConfigResourceListConverter))]
	public List<RewardContainer> specialRewards;

	[JsonProperty("specialRewardDays")]
	public List<int> specialRewardDays;

	[Header("General Settings:")]
	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	public Onboarding.OnboardingStep onboardingStepRequirement;

	[JsonProperty]
	public int dailyIntervalInSeconds;

	[JsonProperty]
	public int numDaysPerMonth;

	[JsonProperty]
	public bool dailyLoginActive;

	/// <summary>
	/// Local countdown in seconds. It is seeded from the persisted value, replaced by each claim
	/// response, and only used to clear the reminder when it reaches zero.
	/// </summary>
	protected long secondsToNextCollection;

	public void Initialise(DailyLoginPersistence dailyLoginInfo)
	{
		playerInfo = dailyLoginInfo;
		secondsToNextCollection = playerInfo.secondsToNextDailyBonus;

		// Any earlier reminder under this owner is removed before deciding whether to schedule a
		// new one.
		NotificationManager.Instance.RemoveLocalNotification(notificationOwner);

		// A reminder is only needed while the reward is not yet collectable.
		if (!playerInfo.canCollectReward)
		{
			Singleton<NotificationManager>.Instance.AddLocalNotification(notificationOwner, "DAILY_LOGIN_CALENDAR_NOTIFICATION_01".Localise(), DateTime.Now.AddSeconds(secondsToNextCollection));
		}

		// The RealtimeManager calls back with elapsed seconds, which drives
		// DecrementSecondsToNextCollection.
		var realTime = gameObject.AddComponent<RealtimeManager>();
		realTime.Add(DecrementSecondsToNextCollection);
	}

	public bool CanShowDailyLoginCalendar()
	{
		// All five conditions must hold; ForceShowLoginCalendar skips the collectable and
		// onboarding checks.
		return ((FrontEnd.Instance != null) && (DailyLoginUI.Instance != null) && dailyLoginActive && playerInfo.canCollectReward && Session.Instance.Player.HasCompletedOnboardingStep(onboardingStepRequirement));
	}

	public void ShowDailyLoginCalendarIfNeeded()
	{
		if (CanShowDailyLoginCalendar())
		{
			DailyLoginUI.Instance.Activate();
		}
	}

	public void ShowOnboardingLoginCalendar()
	{
		if (dailyLoginActive)
		{
			// The calendar opens right away; canCollectReward only changes when the
			// start_daily_login response arrives.
			StartDailyLogin();
			ForceShowLoginCalendar();
		}
	}

	public void ForceShowLoginCalendar()
	{
		if ((FrontEnd.Instance != null) && (DailyLoginUI.Instance != null) && dailyLoginActive)
		{
			DailyLoginUI.Instance.Activate();
		}
	}

	private void StartDailyLogin()
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "start_daily_login";

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = (response) =>
		{
			Debug.Log("Server  response: " + response);
			JArray array = response as JArray;
			// The response is a JArray of per-command results; this packet carries one command, so
			// index 0 holds its "resp" object.
			JObject resp = array[0]["resp"] as JObject;
			bool canCollect = (Boolean)resp["can_collect"];
			playerInfo.canCollectReward = canCollect;

			return true;
		};
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	public int GetCurrentDay()
	{
		return playerInfo.currentDay;
	}

	public int GetCurrentMonth()
	{
		return playerInfo.currentMonth;
	}

	public bool IsLastDay()
	{
		// Example: numDaysPerMonth = 30 makes index 29 the last day, the wildcard slot, leaving 29
		// daily rewards.
		return (GetCurrentDay() == (numDaysPerMonth - 1));
	}

	public bool CurrentDayAlreadyClaimed()
	{
		// With no daily state yet, the day counts as unclaimed.
		if (playerInfo.dailyRewards.Count == 0)
			return false;

		// On the last day the claim in question is the month's wildcard, which is tracked by month
		// in claimedWildcards rather than in dailyRewards.
		if (IsLastDay())
			return CurrentWildcardAlreadyClaimed();

		int currentDay = GetCurrentDay();
		return playerInfo.dailyRewards[currentDay];
	}

	public bool CurrentWildcardAlreadyClaimed()
	{
		if (playerInfo.claimedWildcards.Count == 0)
			return false;

		return playerInfo.claimedWildcards.Contains(playerInfo.currentMonth);
	}

	public RewardContainer GetReward(int day)
	{
		if (day < 0)
			return null;

		// Days past the claimed list have no stored reward id, so only special days preview their
		// configured reward.
		if (day >= playerInfo.claimedDailyRewards.Count)
		{
			if (IsSpecialRewardDay(day))
			{
				// Entries are one-based, so day index 6 looks for 7; the entry's position then
				// picks the matching container in specialRewards, which keeps the two lists
				// parallel.
				int specialRewardIndex = specialRewardDays.FindIndex(x => x == day + 1);

				if (specialRewardIndex < specialRewards.Count)
					return specialRewards[specialRewardIndex];
				else
					return null;
			}
			else
			{
				return null;
			}
		}

		// A claimed day resolves through the id the server recorded, searching login rewards
		// before special rewards; Find returns null when no container has that id.
		var reward_id = playerInfo.claimedDailyRewards[day];
		List<RewardContainer> all_rewards = new List<RewardContainer>();
		all_rewards.AddRange(loginRewards);
		all_rewards.AddRange(specialRewards);
		var reward_container = all_rewards.Find(x => x.Id == reward_id);

		return reward_container;
	}

	public bool IsSpecialRewardDay(int day)
	{
		// Converts the zero-based index to the one-based numbers in the list.
		return specialRewardDays.Contains(day + 1);
	}

	public int GetNumDailyRewards()
	{
		// Leaves out the final wildcard slot.
		return numDaysPerMonth - 1;
	}

	public int GetNumTotalRewards()
	{
		return numDaysPerMonth;
	}

	public bool ShouldShowCalendarButton()
	{
		// The button appears only after today's reward has been taken, or the wildcard on the last
		// day.
		return dailyLoginActive && CurrentDayAlreadyClaimed();
	}

	public void ClaimTodaysReward()
	{
		// The connecting overlay stays up until the response callback pops it.
		Singleton<ConnectingUI>.Instance.Push();

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "claim_daily_reward";

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = (response) =>
		{
			Singleton<ConnectingUI>.Instance.Pop();

			Debug.Log("Server  response: " + response);
			JArray array = response as JArray;
			JObject resp = array[0]["resp"] as JObject;
			bool is_special_reward = (Boolean)resp["is_special_reward"];
			string reward_container_id = (string)resp["reward_container_id"];

			RewardContainer reward = null;
			List<RewardContainer> all_rewards = new List<RewardContainer>();
			all_rewards.AddRange(loginRewards);
			all_rewards.AddRange(specialRewards);
			reward = all_rewards.Find(x => x.Id == reward_container_id);

			int currentDay = GetCurrentDay();
			// Marks the current index as claimed; currentDay itself is not advanced here.
			playerInfo.dailyRewards[currentDay] = true;
			playerInfo.claimedDailyRewards.Add(reward_container_id);
			// On the last day, collection stays open only while that month's wildcard is
			// unclaimed, so the wildcard can be claimed next; on any other day it closes.
			playerInfo.canCollectReward = IsLastDay() && !CurrentWildcardAlreadyClaimed();

			// An id that matches no container still updates state but grants nothing and shows no
			// popup.
			if (reward != null)
			{
				reward.GiveReward(DailyLoginUI.Instance.rewardCategory);
				Analytics.OnDailyLoginReward(DailyLoginUI.Instance.rewardCategory);
				DailyLoginUI.Instance.ShowRewardPopUp();
			}

			// The reminder is rescheduled from the server's new countdown.
			secondsToNextCollection = (Int64)resp["seconds_to_next_daily_bonus"];
			Singleton<NotificationManager>.Instance.AddLocalNotification(notificationOwner, "DAILY_LOGIN_CALENDAR_NOTIFICATION_01".Localise(), DateTime.Now.AddSeconds(secondsToNextCollection));
			return true;
		};
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// Coroutine that loads the reward's on-demand card behind the overlay, then grants the reward
	/// with false and the caller's added cards and shows the popup.
	/// </summary>
	IEnumerator ShowCardRewardPopUp(RewardContainer reward, List<Card.CardPersistence> added_cards)
	{
		Singleton<ConnectingUI>.Instance.Push();
		yield return reward.onDemandCard.Load(this);
		Singleton<ConnectingUI>.Instance.Pop();

		reward.GiveReward(DailyLoginUI.Instance.rewardCategory, false, added_cards);
		DailyLoginUI.Instance.ShowRewardPopUp();
	}

	public void ClaimRareWildcardReward()
	{
		Singleton<ConnectingUI>.Instance.Push();

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "claim_wildcard";

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = (response) =>
		{
			Singleton<ConnectingUI>.Instance.Pop();

			Debug.Log("Server response: " + response);
			JArray array = response as JArray;
			JObject resp = array[0]["resp"] as JObject;
			string reward_container_id = (string)resp["wildcard_reward_id"];

			// The granted reward comes from the configured wildcardReward, not from the id in the
			// response.
			RewardContainer reward = wildcardReward.GetComponent<RewardContainer>();

			int currentMonth = GetCurrentMonth();
			playerInfo.monthlyRewards[currentMonth] = true;
			// Stores the month number that CurrentWildcardAlreadyClaimed looks up.
			playerInfo.claimedWildcards.Add(currentMonth);
			// The wildcard is the month's final claim, so nothing is collectable until the next
			// interval.
			playerInfo.canCollectReward = false;

			if (reward != null)
			{
				reward.GiveReward(DailyLoginUI.Instance.rewardCategory);
				Analytics.OnDailyLoginReward(DailyLoginUI.Instance.rewardCategory);
				DailyLoginUI.Instance.ShowRewardPopUp();
			}
			secondsToNextCollection = (Int64)resp["seconds_to_next_daily_bonus"];
			Singleton<NotificationManager>.Instance.AddLocalNotification(notificationOwner, "DAILY_LOGIN_CALENDAR_NOTIFICATION_01".Localise(), DateTime.Now.AddSeconds(secondsToNextCollection));
			return true;
		};

		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	private void DecrementSecondsToNextCollection(int seconds)
	{
		// Example: 5 seconds left and a callback of 10 gives -5, so the reminder is removed.
		secondsToNextCollection -= seconds;

		if (secondsToNextCollection <= 0)
		{
			NotificationManager.Instance.RemoveLocalNotification(notificationOwner);
		}
	}
}
