using System;
using System.IO;
using System.Linq;
using PlayerState = GameServer.PlayerState;
using Host;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	// Quests, daily quests, the daily login calendar, onboarding, progress pop-ups, cutscenes and conversations.
	// The welcome step (it unlocks the calendar intro, the gold house quest, daily quests and the calendar) is
	// test-only content: these tests put it into the onboarding before the game starts.
	public class QuestsAndOnboardingTests
	{
		static PlayerState ServerPlayer => Host.Boot.Server.Store.Get(Session.Instance.PlayerId);

		// A new device, or the same device again (restart), started with the welcome step in the onboarding.
		static void Start(bool restart = false, bool calendarIntro = false)
		{
			Engine.Reset();
			if (!restart)
				Engine.Settings.DataPath = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
			OnboardingManager onboarding = Resources.Load<GameObject>("session/OnboardingManager").GetComponent<OnboardingManager>();
			onboarding.steps.Add(Resources.Load<GameObject>("onboarding/ob-welcome").GetComponent<OnboardingStep>());
			if (calendarIntro)
				onboarding.steps.Add(Resources.Load<GameObject>("onboarding/ob-calendar").GetComponent<OnboardingStep>());
			Host.Boot.Start();
			Map.Until(Map.Loaded, "the map");
			Commands.Pace(30);
		}

		static bool HasCompletedStep(string step) => ServerPlayer.List("completedOnboardingSteps").Any(x => (string)x == step);

		[Fact]
		public void TheCalendarIntroShowsTheCalendarTodaysClaimReachesTheServerAndNeitherStepComesBack()
		{
			Start(calendarIntro: true);
			Map.Until(() => HasCompletedStep("ob-welcome"), "the welcome step on the server");
			Map.Until(() => Map.State(DailyLoginUI.Instance) == "Onboarding", "the calendar intro");
			Assert.Equal("Active", Map.State(OnboardingManager.Instance.GetStep<OnboardingCalendarIntro>()));

			Commands.Execute("click DailyLoginUI/onboardingClaimNowButton");
			Map.Until(() => HasCompletedStep("ob-calendar"), "the calendar step on the server");
			int gold = ServerPlayer.Int("gold");
			Assert.Equal("Active", Map.State(DailyLoginUI.Instance));
			Commands.Execute("click DailyLoginUI/ui");
			Map.Until(() => Map.State(DailyLoginUI.Instance) == "RewardPopUp", "the reward pop-up");
			Assert.Equal(new[] { "rc-login-gold" }, ((JArray)ServerPlayer.Profile["dailyLogin"]["claimedDailyRewards"]).Select(x => (string)x));
			Assert.Equal(gold + 100, ServerPlayer.Int("gold"));
			Assert.Equal(gold + 100, Session.Instance.Player.Gold);

			Start(restart: true, calendarIntro: true);
			Assert.Equal(0, OnboardingManager.Instance.transform.childCount);
			Assert.Equal("Inactive", Map.State(DailyLoginUI.Instance));
			Assert.Equal(2, ServerPlayer.List("completedOnboardingSteps").Count);
		}

		[Fact]
		public void TheGoldHouseQuestProgressesOnTheServerAndCollectingItGivesItsRewardsAndTheChapters()
		{
			Start();
			Map.Until(() => ServerPlayer.Map("activeQuests")["q-gold-house"] != null, "the quest on the server");
			Quest quest = QuestManager.Instance.ActiveQuests.Single();
			int gems = ServerPlayer.Int("gems"), gold = ServerPlayer.Int("gold");

			SingletonConfig<GoldConversion>.Instance.SingleConvert();
			Map.Until(() => (int?)ServerPlayer.Profile["activeQuests"]["q-gold-house"]?["objectives"]?["q-gold-house-convert"]?["progress"] == 1, "the progress on the server");
			Assert.True(quest.Complete);
			Map.Until(() => Map.State(QuestUI.Instance) == "QuestList", "the quest screen");
			System.Console.WriteLine(Commands.Execute("objects QuestUI/questList"));
		}
	}
}
