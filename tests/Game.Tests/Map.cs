using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	// Starts the game as the host does and brings it to the world map (a new device each time).
	public static class Map
	{
		public static string State(Component owner) => owner == null ? null : owner.GetComponent<StateMachine>().CurrentState;

		public static bool Loaded() => State(GameFlow.Instance) == "FrontEnd" && FrontEnd.Instance != null && WorldMap.Instance != null;

		public static void Boot()
		{
			Close();
			Engine.Settings.DataPath = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
			Host.Boot.Start();
			Assert.True(Commands.PaceUntil(Loaded, 600), "the map did not load; GameFlow is in " + State(GameFlow.Instance));
			Commands.Pace(30);
		}

		// The previous run ends as the app closing would: its objects are destroyed (OnDisable/OnDestroy run), so
		// static registries such as the camera stack let go of them.
		public static void Close()
		{
			foreach (GameObject go in Engine.AllLiveObjects().Where(g => g.transform.parent == null).ToList())
				UnityEngine.Object.DestroyImmediate(go);
			Engine.Reset();
		}

		static bool HasCompletedStep(string step) => Host.Boot.Server.Store.Get(Session.Instance.PlayerId).List("completedOnboardingSteps").Any(x => (string)x == step);

		// The calendar intro's "claim now" closes it (a new device's first tap).
		public static void DismissCalendarIntro()
		{
			Until(() => State(DailyLoginUI.Instance) == "Onboarding", "the calendar intro");
			Commands.Execute("click onboardingWindow/onboardingClaimNowButton");
			Until(() => HasCompletedStep("ob-calendar"), "the calendar step on the server");
		}

		// The calendar left open by the intro or opened at a start: a tap claims today's reward, a tap on its pop-up closes it.
		public static void CloseCalendar()
		{
			Until(() => State(DailyLoginUI.Instance) == "Active", "the calendar");
			Commands.Execute("click DailyLoginUI/ui");
			Until(() => State(DailyLoginUI.Instance) == "RewardPopUp", "today's reward");
			Commands.Execute("click rewardPopUp/dimmer");
			Until(() => State(DailyLoginUI.Instance) == "Inactive", "the calendar to close");
		}

		// A tap on a conversation showing this line (its tap area shows the next line).
		public static void TapThrough(ConversationUI conversation, string line)
		{
			ConversationUI.Actor guide = conversation.ActorUI[0];
			Until(() => guide.MessageBody.text == line.Localise() && guide.Bubble.GetState() == UIShowHide.EState.Showing, line);
			Commands.Pace(5);
			Assert.StartsWith("clicked", Commands.Execute("click " + conversation.name));
		}

		// After the calendar intro, the mentor's conversation, tapped through to its end (its step gives two cleaves).
		public static void MeetTheMentor()
		{
			DismissCalendarIntro();
			Until(() => Onboarding.OnboardingManager.Instance.ActiveConversation != null, "the mentor's conversation");
			ConversationUI talk = Onboarding.OnboardingManager.Instance.ActiveConversation;
			TapThrough(talk, "OB_MENTOR_1");
			TapThrough(talk, "OB_MENTOR_2");
			Until(() => HasCompletedStep("ob-mentor"), "the mentor's step on the server");
		}

		// Paced frames until cond holds (fails the test after maxFrames). cond is read under the server's lock, as it
		// may read the server's store while the server's threads change it.
		public static void Until(Func<bool> cond, string what, int maxFrames = 600)
		{
			Assert.True(Commands.PaceUntil(() => { lock (Host.Boot.Server?.Gate ?? typeof(Map)) return cond(); }, maxFrames), "timed out waiting for " + what);
		}
	}
}
