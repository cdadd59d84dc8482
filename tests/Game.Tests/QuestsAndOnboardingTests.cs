/*
 * End-to-end tests that boot the game client against the in-process server and drive it through UI
 * commands, checking onboarding, quests, daily quests and the login calendar on both sides. Each
 * test starts a new device through Start, acts through Commands or direct calls, then polls with
 * Map.Until until the server's stored profile (read through ServerPlayer) and the client's Session
 * agree. Restarting on the same data path shows what persists: steps that were completed do not
 * come back, and claims stay claimed. The server's profile is edited directly only under
 * Boot.Server.Gate. Tests never run in parallel because they share one server and one engine.
 */
extern alias GameCode;
using System;
using System.IO;
using System.Linq;
using BattleGame = GameCode::Game;
using PlayerState = GameServer.PlayerState;
using Host;
using Newtonsoft.Json.Linq;
using Onboarding;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
	// Quests, daily quests, the daily login calendar, onboarding, progress pop-ups, cutscenes and conversations.
	// The start's onboarding: the welcome step (it unlocks the quests, daily quests and the calendar), the calendar
	// intro, then the mentor's conversation, the new hero pick and the road's cutscene, each after the one before.
	public class QuestsAndOnboardingTests
	{
		/// <summary>
		/// Reads the server's stored record for the client's current player id on every access, so
		/// after a restart or a new device it follows whichever player is signed in at that moment.
		/// </summary>
		static PlayerState ServerPlayer => Host.Boot.Server.Store.Get(Session.Instance.PlayerId);

		// A new device, or the same device again (restart).
		static void Start(bool restart = false)
		{
			// Any running map is closed first, so a restart boots from scratch rather than on top
			// of the old scene.
			Map.Close();
			// Only a new device gets a fresh temporary data path; a restart keeps the previous
			// path, and with it the device's saved identity and settings.
			if (!restart)
				Engine.Settings.DataPath = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
			Host.Boot.Start();
			Map.Until(Map.Loaded, "the map");
			Commands.Pace(30);
		}

		/// <summary>
		/// Re-reads the server's list on every call, so it fits a Map.Until poll; it is true only
		/// for an exact string match.
		/// </summary>
		static bool HasCompletedStep(string step) => ServerPlayer.List("completedOnboardingSteps").Any(x => (string)x == step);

		[Fact]
		public void TheCalendarIntroShowsTheCalendarTodaysClaimReachesTheServerAndNeitherStepComesBack()
		{
			Start();
			// The welcome step must reach the server first, because that step is what unlocks the
			// calendar.
			Map.Until(() => HasCompletedStep("ob-welcome"), "the welcome step on the server");
			// During the intro the calendar sits in its "Onboarding" state, not "Active".
			Map.Until(() => Map.State(DailyLoginUI.Instance) == "Onboarding", "the calendar intro");
			Assert.Equal("Active", Map.State(OnboardingManager.Instance.GetStep<OnboardingCalendarIntro>()));

			// Claim Now finishes the intro step (ob-calendar) and opens the calendar itself.
			Commands.Execute("click onboardingWindow/onboardingClaimNowButton");
			Map.Until(() => HasCompletedStep("ob-calendar"), "the calendar step on the server");
			// Gold is read after the step lands but before today's claim, so the +100 checked
			// below comes from the claim alone.
			int gold = ServerPlayer.Int("gold");
			Assert.Equal("Active", Map.State(DailyLoginUI.Instance));
			Commands.Execute("click DailyLoginUI/ui");
			Map.Until(() => Map.State(DailyLoginUI.Instance) == "RewardPopUp", "the reward pop-up");
			// Exactly one reward is recorded as claimed, so the claim was not counted twice.
			Assert.Equal(new[] { "rc-login-gold" }, ((JArray)ServerPlayer.Profile["dailyLogin"]["claimedDailyRewards"]).Select(x => (string)x));
			Assert.Equal(gold + 100, ServerPlayer.Int("gold"));
			Assert.Equal(gold + 100, Session.Instance.Player.Gold);

			// A restart on the same device: the intro step is gone for good, and the calendar
			// stays closed because today is already claimed.
			Start(restart: true);
			Assert.Null(OnboardingManager.Instance.GetStep<OnboardingCalendarIntro>());
			Assert.Equal("Inactive", Map.State(DailyLoginUI.Instance));
			// Two steps in all (welcome and calendar), so neither was stored twice.
			Assert.Equal(2, ServerPlayer.List("completedOnboardingSteps").Count);
		}

		[Fact]
		public void TheGoldHouseQuestProgressesOnTheServerAndCollectingItGivesItsRewardsAndTheChapters()
		{
			Start();
			// A JObject indexer returns null for a missing key, so this waits until the server has
			// created the quest.
			Map.Until(() => ServerPlayer.Map("activeQuests")["q-gold-house"] != null, "the quest on the server");
			// Single throws unless exactly one active quest has this id.
			Quest quest = QuestManager.Instance.ActiveQuests.Single(q => q.Id == "q-gold-house");

			SingletonConfig<GoldConversion>.Instance.SingleConvert();
			// Each ?. turns a missing part of the path into null; (int?)null never equals 1, so
			// the wait simply continues until the objective exists and shows progress 1.
			Map.Until(() => (int?)ServerPlayer.Profile["activeQuests"]["q-gold-house"]?["objectives"]?["q-gold-house-convert"]?["progress"] == 1, "the progress on the server");
			Assert.True(quest.Complete);
			Map.Until(() => Map.State(QuestUI.Instance) == "QuestList", "the quest screen opening by itself");
			// Both currencies are read before collecting, so the deltas checked below are the
			// quest's rewards only.
			int gems = ServerPlayer.Int("gems"), gold = ServerPlayer.Int("gold");

			Commands.Execute("click QuestUI/ui/questList/questButtonPrefab(Clone)/button");
			Map.Until(() => Map.State(QuestUI.Instance) == "ShowRewards", "the rewards");
			Assert.Equal(new[] { "q-gold-house" }, ServerPlayer.List("completedQuests").Select(x => (string)x));
			// Collecting replaces the quest with the next one: q-meadow is then the only active
			// quest.
			Assert.Equal(new[] { "q-meadow" }, ServerPlayer.Map("activeQuests").Properties().Select(q => q.Name));
			Assert.Equal(gems + 25, ServerPlayer.Int("gems"));
			Assert.Equal(gold + 200, ServerPlayer.Int("gold"));
			Assert.Equal(ServerPlayer.Int("gems"), Session.Instance.Player.Gems);
			Assert.Equal(ServerPlayer.Int("gold"), Session.Instance.Player.Gold);
			Assert.Null(QuestManager.Instance.CurrentChapter);

			// Its fame raises the level: the level-up pop-up shows, and the server raises the stored level by the same
			// table (120 fame is level 1 and 20 over, 100 to the next).
			Map.Until(() => Map.State(ProgressEvents.Instance.CurrentEventUI?.transform) == "Active", "the level-up pop-up");
			// The client's stored level is 1 while the pop-up reads "Fame level 2!", so the label
			// shows one above the stored level.
			Assert.Equal(1, Session.Instance.Player.FameLevel);
			Assert.StartsWith("Fame level 2!", ProgressEvents.Instance.CurrentEventUI.GetComponent<ProgressEventUI>().mainLabel.text);
			Map.Until(() => ServerPlayer.Int("fameLevel") == 1, "the fame level on the server");
			Assert.Equal(20, ServerPlayer.Int("fame"));
			Assert.Equal(Session.Instance.Player.Fame, ServerPlayer.Int("fame"));
			// The back key (or a tap) dismisses it.
			ProgressEvents.Instance.CurrentEventUI.GetComponent<StateMachine>().SendEvent("Deactivate");
			Map.Until(() => !ProgressEvents.Instance.IsShowing(), "the pop-up to close");
		}

		[Fact]
		public void TheDaySetOfDailyQuestsOpensByItselfAndCollectingOneGivesItsSubcategoryRewards()
		{
			Start();
			// Daily quests only appear at the start after the welcome step, hence the wait
			// followed by a restart.
			Map.Until(() => HasCompletedStep("ob-welcome"), "the welcome step on the server");
			Start(restart: true);
			Assert.NotNull(ServerPlayer.Map("activeQuests")["dq-gold-house"]);
			Assert.Equal(new[] { "dq-gold-house", "dq-meadow" }, DailyQuests.Instance.todayEasyQuests);
			Assert.Equal("Active", Map.State(DailyQuestsUI.Instance));

			SingletonConfig<GoldConversion>.Instance.SingleConvert();
			// A single conversion brings the convert objective to progress 1 on the server.
			Map.Until(() => (int?)ServerPlayer.Profile["activeQuests"]["dq-gold-house"]?["objectives"]?["dq-gold-house-convert"]?["progress"] == 1, "the progress on the server");
			// Gems are read before collecting, so the +15 below comes from this quest alone.
			int gems = ServerPlayer.Int("gems");
			Commands.Execute("click DailyQuestsUI/ui/questsList/questButtonPrefab(Clone)/collectButton");
			Map.Until(() => Map.State(DailyQuestsUI.Instance) == "ShowRewards", "the rewards");
			Assert.Contains("dq-gold-house", ServerPlayer.List("completedQuests").Select(x => (string)x));
			Assert.Equal(gems + 15, ServerPlayer.Int("gems"));
			Assert.Equal(ServerPlayer.Int("gems"), Session.Instance.Player.Gems);
			// Only the one collected quest counts as completed; dq-meadow is still open.
			Assert.Equal(1, DailyQuests.Instance.GetNumCompletedQuests());
		}

		[Fact]
		public void OnTheLastDayOfTheMonthTheCalendarOpensByItselfAndGivesTheMonthsWildcardReward()
		{
			Start();
			// The intro is dismissed first so that only the calendar's own behaviour is tested.
			Map.DismissCalendarIntro();
			// The server's stored profile is edited only while holding its Gate lock.
			lock (Boot.Server.Gate)
			{
				JObject login = (JObject)ServerPlayer.Profile["dailyLogin"];
				// Twenty-seven earlier claims, with the last one dated yesterday, make today's
				// reward unclaimed and the last day of the month.
				login["claimedDailyRewards"] = new JArray(Enumerable.Repeat("rc-login-gold", 27));
				login["loginPreviousReward"] = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds();
			}
			// Gems are read before the restart and the claim, so the +50 below is the wildcard
			// reward.
			int gems = ServerPlayer.Int("gems");

			Start(restart: true);
			Assert.Equal("Active", Map.State(DailyLoginUI.Instance));
			Assert.True(DailyLogin.Instance.IsLastDay());
			Commands.Execute("click DailyLoginUI/ui/claimButton");
			Map.Until(() => Map.State(DailyLoginUI.Instance) == "RewardPopUp", "the reward pop-up");
			// The month's wildcard is recorded on the server under index 0.
			Assert.Equal(new[] { 0 }, ((JArray)ServerPlayer.Profile["dailyLogin"]["claimedWildcards"]).Select(x => (int)x));
			Assert.True(DailyLogin.Instance.CurrentDayAlreadyClaimed());
			Assert.Equal(gems + 50, ServerPlayer.Int("gems"));
			Assert.Equal(gems + 50, Session.Instance.Player.Gems);
		}

		[Fact]
		public void AfterTheCalendarTheMentorsConversationGivesTwoCleavesThenTheNewHeroPickThenTheRoadsCutscene()
		{
			Start();
			// MeetTheMentor plays the mentor's conversation, which grants the two cleaves.
			Map.MeetTheMentor();
			// Three cleave cards on the server means the player already held one, and the two new
			// ones are added to it.
			Assert.Equal(3, ServerPlayer.List("cards").Count(c => (string)c["configId"] == "card-cleave"));
			// The client counts the two extra copies as duplicates.
			Map.Until(() => Session.Instance.Player.Duplicates.Count == 2, "the two cleaves as duplicates");

			// The next start offers the new hero.
			Start(restart: true);
			// Waits until the current progress event is specifically the new-hero notice, not just
			// any pop-up.
			Map.Until(() => ProgressEvents.Instance.CurrentEventUI != null && ProgressEvents.Instance.CurrentEventUI.GetComponent<NewArchetypesEventUI>() != null, "the new hero notice");
			Commands.Pace(2);
			Assert.Contains("NewHeroIcon(Clone)/Name: Ranger", Commands.Execute("texts NewArchetypesEvent(Clone)/Icons"));
			Assert.StartsWith("clicked", Commands.Execute("click NewArchetypesEvent(Clone)/Icons/NewHeroIcon(Clone)"));
			// The pick counts as taken only when both the step and the second archetype are on the
			// server.
			Map.Until(() => HasCompletedStep("ob-new-hero") && ServerPlayer.List("archetypes").Count == 2, "the ranger on the server");
			Map.Until(() => Session.Instance.Player.Archetypes.Count == 2, "the ranger once the server took it");
			// Index 1 is the newly added archetype; index 0 is the one the player started with.
			Archetype ranger = Session.Instance.Player.Archetypes[1];
			Assert.Equal("arch-ranger", ranger.Id);
			Assert.Equal(3, ranger.Decks[0].Count);
			// Every card in the ranger's starting deck must be one the ranger can equip.
			Assert.All(ranger.Decks[0], card => Assert.True(ranger.CanEquip(card)));

			// The start after that plays the road: its cutscene runs to its end, then the fight begins.
			Map.Close();
			Host.Boot.Start();
			Map.Until(() => UnityEngine.Object.FindObjectOfType<CutsceneInterface>() != null, "the road's cutscene");
			CutsceneInterface cutscene = UnityEngine.Object.FindObjectOfType<CutsceneInterface>();
			Map.Until(() => cutscene.GetComponentInChildren<ConversationUI>() != null, "the cutscene's conversation");
			ConversationUI road = cutscene.GetComponentInChildren<ConversationUI>();
			Map.TapThrough(road, "CS_ROAD_MENTOR_1");
			Map.TapThrough(road, "CS_ROAD_MENTOR_2");
			// A destroyed Unity object compares equal to null, so this waits for the cutscene to
			// be destroyed.
			Map.Until(() => cutscene == null, "the cutscene to end");
			Map.Until(() => Map.State(DungeonFlow.Instance) == "Room", "the fight");

			// The fight as its messages ask: the guard onto the hero, OK under the timeline, the strike onto the
			// grunt, then the novice's charged limit break onto the grunt; it ends, the cutscene closes it, the map is back.
			BHH_IntroDungeon fight = OnboardingManager.Instance.GetStep<BHH_IntroDungeon>();
			Combatant hero = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant;
			// Localise is applied so the check compares against the text as it actually appears on
			// screen.
			Map.Until(() => Commands.Execute("texts OnboardingUILayer").Contains("OB_ROAD_DRAG".Localise()), "the first card's message");
			Assert.StartsWith("dragged", Commands.Execute("drag CardButtonPrefab(Clone) \"15\" AllySlot0"));
			Map.Until(() => Map.State(fight) == "Timeline", "the timeline's message");
			Assert.StartsWith("clicked", Commands.Execute("click OnboardingMessageUI(Clone)/Container/OK"));
			// Both the onboarding state and the hero's readiness are required, since a drag made
			// before the hero can play would be refused.
			Map.Until(() => Map.State(fight) == "Fight" && BattleGame.Instance.IsCombatantReadyToPlayCard(hero), "the strike's turn");
			Assert.StartsWith("dragged", Commands.Execute("drag CardButtonPrefab(Clone) \"18\" EnemySlot0"));
			Map.Until(() => Map.State(fight) == "LimitBreak" && BattleGame.Instance.IsCombatantReadyToPlayCard(hero), "the limit break's turn");
			Assert.StartsWith("dragged", Commands.Execute("drag PlayerCardUI(Clone)/LimitBreakContent/CardButtonPrefab(Clone) EnemySlot0"));
			Map.Until(() => Map.State(fight) == "WaitForBattleOver", "the limit break played");
			// The tap-to-exit object only becomes active once the battle is over.
			Map.Until(() => BattleGame.Instance.tapToExit.activeSelf, "the end of the fight");
			Assert.StartsWith("clicked", Commands.Execute("click tapToExit"));
			Map.Until(() => HasCompletedStep("ob-road"), "the road's step on the server");
			// Winning the road is followed by a second cutscene with the same two mentor lines,
			// before the map loads.
			Map.Until(() => UnityEngine.Object.FindObjectOfType<CutsceneInterface>() != null, "the closing cutscene");
			cutscene = UnityEngine.Object.FindObjectOfType<CutsceneInterface>();
			Map.Until(() => cutscene.GetComponentInChildren<ConversationUI>() != null, "its conversation");
			road = cutscene.GetComponentInChildren<ConversationUI>();
			Map.TapThrough(road, "CS_ROAD_MENTOR_1");
			Map.TapThrough(road, "CS_ROAD_MENTOR_2");
			Map.Until(Map.Loaded, "the map again");
		}
	}
}
