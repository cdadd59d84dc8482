/*
 * End-to-end tests of the client's session, settings, content loading, audio, profile, protected
 * values, state-machine actions, server config and social sign-in, each against the in-process
 * Boot.Server. The helpers read whatever message box is showing and press its buttons by label,
 * send pointer clicks straight to components, and record log lines. Server-wide fields such as
 * ForcedStatus and MinVersion, along with rules and environment variables, are shared by every
 * test, so they are always restored in finally blocks. PlayerPrefs and the data path carry state
 * from one start to the next, which the restart checks depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using PlayerState = GameServer.PlayerState;

namespace Game.Tests
{
	public class SessionAndSettingsTests
	{
		/// <summary>
		/// The server's stored record for the client's current player, read again on every access.
		/// </summary>
		static PlayerState Me => Boot.Server.Store.Get(Session.Instance.PlayerId);
		/// <summary>
		/// The session state machine's current state name, e.g. "LoggedIn" or "KickedOut".
		/// </summary>
		static string SessionState => Map.State(Session.Instance);

		// The message box on screen (its text), or null.
		static string Box()
		{
			MessageBox box = UnityEngine.Object.FindObjectOfType<MessageBox>();
			// FindObjectOfType returns one active box, so the tests that rely on this expect at
			// most one box to be shown at a time.
			return box == null ? null : box.body.text;
		}

		// Taps the button labelled so on the message box on screen.
		static void Press(string label)
		{
			MessageBox box = UnityEngine.Object.FindObjectOfType<MessageBox>();
			// Matches the exact text of each button's TMP label; First throws if no button carries
			// that label.
			Button button = box.buttons.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>().text == label);
			Click(button);
		}

		static void Click(Component c)
		{
			// The click is sent straight to the object's pointer-click handlers, with no raycast,
			// so what covers the button on screen makes no difference; two paced steps then let
			// the click take effect.
			ExecuteEvents.Execute(c.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
			Commands.Pace(2);
		}

		// Every log line written while act runs (the server's and the Kongregate stand-in's included).
		static List<string> Logged(Action act)
		{
			List<string> lines = new List<string>();
			// The list is locked because log lines can come from more than one thread, including
			// the server's.
			Action<string> add = l => { lock (lines) lines.Add(l); };
			Engine.OnLog += add;
			// The handler is removed in finally, so a failing action does not leave it subscribed
			// to later tests.
			try { act(); } finally { Engine.OnLog -= add; }
			return lines;
		}

		/// <summary>
		/// Runs test, then always applies set to Boot.Server, so a failed assertion cannot leave a
		/// forced server setting behind for the next test.
		/// </summary>
		static void Server(Action<GameServer.Server> set, Action test)
		{
			try { test(); }
			finally { set(Boot.Server); }
		}

		[Fact]
		public void TheSessionIsRegeneratedAndAServerFailureKicksThePlayerOutUntilOkReboots()
		{
			Map.Boot();
			// The player id is kept so the test can check the reboot after the kick-out signs back
			// in as the same player.
			string player = Session.Instance.PlayerId;
			// Unity's SendMessage calls the session's RegenerateSession method by name.
			Session.Instance.SendMessage("RegenerateSession");
			Map.Until(() => Me.Regenerations == 1, "the regenerated session on the server");

			Server(s => s.ForcedStatus = 0, () =>
			{
				// From here on every request is answered with status 500.
				Boot.Server.ForcedStatus = 500;
				Session.Instance.SendMessage("RegenerateSession");
				Map.Until(() => SessionState == "KickedOut", "the kick-out");
				Map.Until(() => Box() == "The server ran into a problem. Please try again.", "the server error message");
				// The failure is lifted before OK is pressed, so the reboot that OK triggers can
				// succeed.
				Boot.Server.ForcedStatus = 0;
			});
			Press("OK");
			Map.Until(() => SessionState == "LoggedIn" && Map.Loaded(), "the map after the reboot");
			Assert.Equal(player, Session.Instance.PlayerId);
			Assert.Null(Box());
		}

		[Fact]
		public void PauseAndResumeReconnectsWithAHeartbeatAndKeepsTheLoadedGame()
		{
			Map.Boot();
			// The map instance is kept so the test can later check that it is the same object, not
			// a rebuilt one.
			FrontEnd map = FrontEnd.Instance;
			int beats = Me.Heartbeats;
			// Pausing and resuming change the session's state at once; the heartbeat then arrives
			// asynchronously.
			Engine.Pause(true);
			Assert.Equal("Paused", SessionState);
			Engine.Pause(false);
			Assert.Equal("Reconnect", SessionState);
			// Exactly one extra heartbeat: the reconnect sends one and does not sign in again.
			Map.Until(() => SessionState == "LoggedIn" && Me.Heartbeats == beats + 1, "the heartbeat after reconnecting");
			// The player is not loaded again: the game flow stays in the front end and the map on screen stays.
			Assert.Equal("FrontEnd", Map.State(GameFlow.Instance));
			Commands.Pace(60);
			// After 60 paced steps the front end is still the same instance, so the map was not
			// reloaded.
			Assert.Same(map, FrontEnd.Instance);
		}

		[Fact]
		public void MaintenanceOffersRetryUntilTheServersAreBack()
		{
			Map.Boot();
			Server(s => s.ForcedStatus = 0, () =>
			{
				// Status 503 makes the reconnect that follows a resume end in a recoverable
				// disconnect showing the maintenance text.
				Boot.Server.ForcedStatus = 503;
				Engine.Pause(true);
				Engine.Pause(false);
				Map.Until(() => SessionState == "RecoverableDisconnect", "the disconnect");
				string maintenance = "The servers are resting for maintenance. Please come back a little later.";
				Map.Until(() => Box() == maintenance, "the maintenance message");
				// Retrying while the status is still 503 returns to the same state and message, so
				// Try again can be repeated.
				Press("Try again");
				Map.Until(() => SessionState == "RecoverableDisconnect" && Box() == maintenance, "the maintenance message again");
				Boot.Server.ForcedStatus = 0;
			});
			// The forced status was cleared by Server's finally, so this retry signs in.
			Press("Try again");
			Map.Until(() => SessionState == "LoggedIn" && Map.Loaded(), "the map after the servers came back");
		}

		[Fact]
		public void AnOutOfDateClientIsSentToTheStoreAfterAReboot()
		{
			Map.Boot();
			List<string> log = null;
			Server(s => s.MinVersion = null, () =>
			{
				// The minimum version is set above the client's, so the reboot that follows ends
				// in a forced upgrade.
				Boot.Server.MinVersion = "9.0.0";
				Session.Instance.Reboot();
				Map.Until(() => SessionState == "ForceUpgrade", "the force upgrade");
				Map.Until(() => Box() == "A newer version of the game is needed to keep playing.", "the upgrade message");
				// Only the OK press is logged, so the store-opening line it writes can be picked
				// out.
				log = Logged(() => Press("OK"));
			});
			Assert.Contains(log, l => l.Contains("OpenURL: market://details?id="));
			// Coming back to the game from the store starts it again, now on a version the server takes.
			Engine.Pause(true);
			Engine.Pause(false);
			Map.Until(() => SessionState == "LoggedIn" && Map.Loaded(), "the map after the upgrade");
		}

		[Fact]
		public void MessageBoxesShowOneAtATimeAndTheirButtonsRunTheirActions()
		{
			Map.Boot();
			List<string> pressed = new List<string>();
			MessageBoxManager boxes = MessageBoxManager.Instance;
			boxes.Enqueue("First", false, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonDataAction("Go", b => pressed.Add("go")),
				new MessageBox.ButtonDataAction("Stay", b => pressed.Add("stay"), MessageBox.ButtonData.ButtonType.Cancel),
			});
			boxes.Enqueue("Second", true, new List<MessageBox.ButtonData> { new MessageBox.ButtonDataAction("Fine", b => pressed.Add("fine")) });
			bool done = false;
			// No buttons and a condition instead: the box closes by itself once the function
			// returns true.
			boxes.Enqueue("Third", false, null, () => done);
			Map.Until(() => Box() == "First", "the first box");
			// Three boxes are queued but only one is on screen at a time.
			Assert.Single(UnityEngine.Object.FindObjectsOfType<MessageBox>());
			// The cancel button is laid out first, whatever its place in the list.
			Assert.Equal(new[] { "Stay", "Go" }, UnityEngine.Object.FindObjectOfType<MessageBox>().buttons.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
			Press("Go");
			Map.Until(() => Box() == "Second", "the second box");
			// Dismissing the second box still ran its Fine action, as the pressed list checked
			// below shows.
			boxes.DismissActiveMessageBox();
			Map.Until(() => Box() == "Third", "the third box");
			Assert.Equal(new[] { "go", "fine" }, pressed);
			done = true;
			// The third box closes once done is true, and the queue is then empty.
			Map.Until(() => Box() == null && !boxes.IsShowingMessage(), "the box that dismisses itself");
		}

		[Fact]
		public void TappingMapPlacesOpensTheCampaignOrSaysComingSoon()
		{
			Map.Boot();
			foreach (string place in new[] { "Guild", "Bounty", "Gauntlet" })
			{
				// Each of these places answers with the same Coming soon box, which must be closed
				// before the next tap.
				Assert.StartsWith("tapped", Commands.Execute("tap " + place));
				Map.Until(() => Box() == "Coming soon", "coming soon at " + place);
				Press("OK");
				Map.Until(() => Box() == null, "the box closed");
			}
			// Tapping the Apothecary shows no box and leaves the dungeon screen inactive, unlike
			// the Campaign tap below.
			Commands.Execute("tap Apothecary");
			Commands.Pace(5);
			Assert.Null(Box());
			Assert.Equal("Inactive", FrontEnd.Instance.dungeons.CurrentState);
			Commands.Execute("tap Campaign");
			Map.Until(() => WorldMap.Instance.Campaign && FrontEnd.Instance.dungeons.CurrentState != "Inactive", "the campaign");
		}

		[Fact]
		public void MapLabelsAreLocalisedFromTheEnglishPackageAndUnknownTagsShowThemselves()
		{
			Map.Boot();
			Assert.True(LocalisationManager.Instance.Ready);
			Assert.Equal("English", LocalisationManager.Instance.ActiveLanguage);
			string[] labels = FrontEnd.Instance.worldHUD.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
			Assert.Contains("Bounties", labels);
			Assert.Contains("Hire Heroes", labels);
			Assert.Contains("Apothecary", labels);
			// An unknown tag comes back unchanged, and an empty tag gives an empty string.
			Assert.Equal("MS_NO_SUCH_PLACE", "MS_NO_SUCH_PLACE".Localise());
			Assert.Equal(string.Empty, LocalisationManager.Instance.GetLocalisedText(""));
		}

		[Fact]
		public void SettingsApplyVolumesAndQualitySaveThemOnCloseAndTellTheServerTheLanguage()
		{
			Map.Boot();
			Settings settings = Settings.Instance;
			// Its rows stay out of reach until the pause button opens it.
			Assert.StartsWith("no active object", Commands.Execute("click Settings/ui/powerSaveToggle"));
			List<string> log = Logged(() => Commands.Execute("click Settings/pauseButton"));
			// Opening the panel sends the nav_actions analytics event.
			Assert.Contains(log, l => l.Contains("[Kongregate] event nav_actions"));
			Assert.StartsWith("clicked", Commands.Execute("click Settings/ui/powerSaveToggle"));
			// Power save is written to PlayerPrefs as 1 and caps the frame rate at 15.
			Assert.Equal(1, PlayerPrefs.GetInt("PowerSave"));
			Assert.Equal(15, Application.targetFrameRate);
			// The sliders as a drag leaves them.
			settings.musicVolume.value = 0.25f;
			settings.masterVolume.value = 0.5f;
			// A slider value of 1.4 lands on quality level 1.
			settings.qualityLevel.value = 1.4f;
			Assert.Equal(0.25f, MusicManager.Instance.musicSource.volume);
			Assert.Equal(0.5f, AudioListener.volume);
			Assert.Equal(1, QualitySettings.GetQualityLevel());

			settings.SM.SendEvent("Languages");
			Assert.True(settings.english.isOn);
			settings.english.isOn = false;
			settings.french.isOn = true;
			// The handler reads the toggles and sends French to the server, which the wait below
			// confirms.
			settings.OnLanguageChanged();
			Map.Until(() => Me.Language == "French", "the language on the server");
			settings.SM.SendEvent("Back");
			// Closing the panel is the point at which the values are saved, so the restart below
			// reads them back.
			settings.SM.SendEvent("Deactivate");

			// The next start reads what was saved on closing.
			Map.Close();
			Boot.Start();
			Map.Until(Map.Loaded, "the map after the restart");
			Commands.Pace(5);
			Assert.Equal(0.25f, Settings.Instance.musicVolume.value);
			Assert.Equal(0.5f, Settings.Instance.masterVolume.value);
			Assert.Equal(1, QualitySettings.GetQualityLevel());
			Assert.Equal("French", PlayerPrefs.GetString("language"));
		}

		[Fact]
		public void DownloadAllFetchesTheMissingBundlesAndClearCacheEmptiesTheCacheAtTheNextStart()
		{
			Map.Boot();
			// The download cache lives under the persistent data path.
			string cache = System.IO.Path.Combine(Application.persistentDataPath, "cache");
			Settings.Instance.SM.SendEvent("Activate");
			Commands.Pace(2);
			// A fresh boot has not fetched every bundle yet, so Download All is still offered.
			Assert.False(ContentDownloader.Instance.AllDownloaded);
			Click(Settings.Instance.downloadAllButton);
			Press("Yes");
			Map.Until(() => ContentDownloader.Instance.AllDownloaded, "the bundles in the cache");
			// Each cached file is as large as its bundle's recorded size.
			Assert.Equal(ContentDownloader.Instance.GetBundleSize("shop"), new System.IO.FileInfo(System.IO.Path.Combine(cache, "shop")).Length);
			Assert.False(System.IO.File.Exists(System.IO.Path.Combine(cache, "localisation")));
			// The bytes counted as downloaded equal the sum of these five bundles' sizes.
			Assert.Equal(new[] { "shop", "cards", "gauntlet", "audio", "narrators" }.Sum(ContentDownloader.Instance.GetBundleSize), AssetBundles.AssetBundleManager.DownloadedSize);
			Map.Until(() => !Settings.Instance.downloadAllButton.gameObject.activeInHierarchy, "Download All to hide");

			// Clear Cache only sets a PlayerPrefs flag; the cache directory is deleted at the next
			// start.
			Click(Settings.Instance.clearCacheButton);
			Press("Yes");
			Assert.Equal(1, PlayerPrefs.GetInt("clean_cache"));
			Map.Close();
			Boot.Start();
			Map.Until(Map.Loaded, "the map after the restart");
			Assert.False(System.IO.Directory.Exists(cache));
			// With the cache gone, the bundles count as missing again.
			Assert.False(ContentDownloader.Instance.AllDownloaded);
		}

		[Fact]
		public void MapMusicLoopsBattleMusicEndsAndTappingPlaysAClick()
		{
			Map.Boot();
			MusicManager music = MusicManager.Instance;
			Assert.True(music.IsPlaying(MusicManager.MusicType.Map));
			Assert.Equal("map_theme", music.musicSource.clip.name);
			// After 150 paced steps the map theme is still playing, so it loops.
			Commands.Pace(150);
			Assert.True(music.IsPlaying(MusicManager.MusicType.Map));

			music.PlayMusic(MusicManager.MusicType.Battle);
			Assert.Equal("battle_theme", music.musicSource.clip.name);
			// After the same 150 steps the battle theme has stopped, so it does not loop.
			Commands.Pace(150);
			Assert.False(music.IsPlaying(MusicManager.MusicType.Battle));

			Commands.Execute("tap Apothecary");
			// The tap adds exactly one sound object to the SoundManager, which is removed once its
			// clip ends.
			AudioSource click = SoundManager.Instance.GetComponentsInChildren<AudioSource>().Single();
			Assert.Equal("button_click", click.clip.name);
			Assert.True(click.isPlaying);
			Map.Until(() => SoundManager.Instance.GetComponentsInChildren<AudioSource>().Length == 0, "the click's object gone");
		}

		[Fact]
		public void RenamingThePlayerIgnoresABlankNameAndSendsTheNewOne()
		{
			Map.Boot();
			PlayerProfileUI profile = PlayerProfileUI.Instance;
			Assert.StartsWith("clicked", Commands.Execute("click PlayerProfileUI/activationButton"));
			Assert.Equal("Active", Map.State(profile));
			Commands.Pace(2);
			Assert.StartsWith("clicked", Commands.Execute("click PlayerProfileUI/ui/changeNameButton"));
			// A name made only of spaces is submitted and ignored: the stored name stays empty.
			TouchScreenKeyboard.lastOpened.text = "   ";
			TouchScreenKeyboard.lastOpened.Submit();
			Commands.Pace(2);
			Assert.Equal(string.Empty, Session.Instance.Player.PlayerName);
			Assert.StartsWith("clicked", Commands.Execute("click PlayerProfileUI/ui/changeNameButton"));
			TouchScreenKeyboard.lastOpened.text = "Aria";
			TouchScreenKeyboard.lastOpened.Submit();
			Commands.Pace(2);
			Assert.Equal("Aria", profile.nickname.text);
			Map.Until(() => (string)Me.Profile["name"] == "Aria", "the name on the server");
		}

		[Fact]
		public void HealthIsKeptMaskedAndAChangedMaskedValueKicksThePlayerOut()
		{
			Map.Boot();
			HealthComponent health = new GameObject("Target").AddComponent<HealthComponent>();
			// Setting MaxHealth also fills the current health, so it reads 120 at once.
			health.MaxHealth = 120;
			Assert.Equal(120, health.CurrentHealth);
			health.SetHealth(75);
			Assert.Equal(75, health.CurrentHealth);
			Assert.Equal("LoggedIn", SessionState);

			const System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
			// The private field holds the masked value; reflection reaches the byte buffer that
			// the component reads back from.
			object masked = typeof(HealthComponent).GetField("_CurrentHealth", hidden).GetValue(health);
			byte[] stored = (byte[])typeof(SensitiveValue<int>).GetField("valueBytes", hidden).GetValue(masked);
			// The stored bytes differ from the plain bytes of 75, so the value is not kept in
			// plain form.
			Assert.NotEqual(BitConverter.GetBytes(75), stored);
			// One bit of the first stored byte is flipped in place, so the next read decodes a
			// changed value.
			stored[0] ^= 0x10;
			Assert.NotEqual(75, health.CurrentHealth);
			// That changed read is enough to kick the player out, with the general server-error
			// message.
			Assert.Equal("KickedOut", SessionState);
			Map.Until(() => Box() == "The server ran into a problem. Please try again.", "the kick-out message");
		}

		[Fact]
		public void PlayMakerActionsRunInTheirStatesUntilTheyFinish()
		{
			// No game is running: the state machine below is driven only by Engine.RunFrames.
			Map.Close();
			GameObject go = new GameObject("Machine");
			// A Rigidbody is added for the wake-up actions of the Shaping state to act on.
			go.AddComponent<Rigidbody>();
			// (3,0,4) has length 5, so normalising gives (0.6,0,0.8), as checked below.
			HutongGames.PlayMaker.FsmVector3 shape = new HutongGames.PlayMaker.FsmVector3 { Value = new Vector3(3, 0, 4) };
			HutongGames.PlayMaker.FsmVector3 speed = new HutongGames.PlayMaker.FsmVector3 { Value = new Vector3(30, 0, 0) };
			var wait = new HutongGames.PlayMaker.Actions.Wait();
			// Reset restores the action's defaults, so it is called before the fields are set, not
			// after.
			wait.Reset();
			wait.time = 0.5f;
			wait.finishEvent = new HutongGames.PlayMaker.FsmEvent("Done");
			var rotate = new HutongGames.PlayMaker.Actions.Vector3RotateTowards();
			rotate.Reset();
			rotate.currentDirection.Value = Vector3.right;
			rotate.targetDirection.Value = Vector3.forward;
			rotate.rotateSpeed = 90f;
			var wake = new HutongGames.PlayMaker.Actions.WakeUp { gameObject = new HutongGames.PlayMaker.FsmOwnerDefault() };
			var states = new[]
			{
				new HutongGames.PlayMaker.FsmState("Waiting", new HutongGames.PlayMaker.FsmTransition("Done", "Shaping")) { Actions = new HutongGames.PlayMaker.FsmStateAction[] { wait } },
				new HutongGames.PlayMaker.FsmState("Shaping", new HutongGames.PlayMaker.FsmTransition("FINISHED", "Turning")) { Actions = new HutongGames.PlayMaker.FsmStateAction[]
				{
					new HutongGames.PlayMaker.Actions.Vector3Normalize { vector3Variable = shape },
					new HutongGames.PlayMaker.Actions.Vector3PerSecond { vector3Variable = speed },
					wake, new HutongGames.PlayMaker.Actions.WakeAllRigidBodies(),
				} },
				new HutongGames.PlayMaker.FsmState("Turning") { Actions = new HutongGames.PlayMaker.FsmStateAction[] { rotate } },
			};
			go.AddComponent<PlayMakerFSM>().Fsm = new HutongGames.PlayMaker.Fsm("Test", "Waiting", states);
			PlayMakerFSM fsm = go.GetComponent<PlayMakerFSM>();

			// Ten frames fall short of the 0.5 s wait; after six more frames the wait has ended,
			// Shaping runs all four actions in one frame, and FINISHED moves the machine on to
			// Turning.
			Engine.RunFrames(10);
			Assert.Equal("Waiting", fsm.Fsm.ActiveStateName);
			Engine.RunFrames(6);
			Assert.Equal("Turning", fsm.Fsm.ActiveStateName);
			Assert.True(wake.Finished);
			Assert.Equal(0.6f, shape.Value.x, 4);
			Assert.Equal(0.8f, shape.Value.z, 4);
			// Speed goes from 30 to 1, which is one frame's worth of the per-second value, so each
			// frame here lasts 1/30 s.
			Assert.Equal(1f, speed.Value.x, 4);
			Engine.RunFrames(15);
			// Fifteen frames of 1/30 s at 90 per second turn the direction about 45° toward
			// forward; it is still short of 90°, so the action is not finished.
			float angle = Vector3.Angle(Vector3.right, rotate.currentDirection.Value);
			Assert.InRange(angle, 40f, 50f);
			Assert.False(rotate.Finished);
		}

		[Fact]
		public void ServerPatchesReachTheConfigResourcesTheyNameAndExperimentsReachAnalytics()
		{
			// Only the server starts here, so its rules can be changed before the client boots and
			// fetches them.
			Boot.StartServer();
			Newtonsoft.Json.Linq.JObject rules = Boot.Server.Rules;
			Newtonsoft.Json.Linq.JToken patches = rules["configPatches"], abtesting = rules["abtesting"];
			try
			{
				// Newtonsoft accepts single-quoted JSON.
				rules["configPatches"] = Newtonsoft.Json.Linq.JObject.Parse("{ 'cfg-globals': { 'raidKeySalePrice': 25 } }");
				rules["abtesting"] = Newtonsoft.Json.Linq.JObject.Parse("{ 'patches': { 'cfg-archetypemanager': { 'classUnlockCost': 250 } }, 'experiments': { 'hire_price': 'B' } }");
				Map.Boot();
			}
			finally
			{
				// The original rules are put back even if the boot fails; the client has already
				// read the patched ones by then.
				rules["configPatches"] = patches;
				rules["abtesting"] = abtesting;
			}
			Assert.Equal(25, Globals.Instance.raidKeySalePrice);
			Assert.Equal(250, ArchetypeManager.Instance.classUnlockCost);
			Assert.Equal("B", ConfigPatchManager.Instance.Tests["hire_price"]);
			// The active experiments reach analytics as "name,variant".
			Assert.Equal("hire_price,B", Analytics.GetCommonProps()["ab_test_active"]);
		}

		[Fact]
		public void OnDemandReferencesLoadContentThroughTheirBundleAndAMissingAssetFailsTheDownload()
		{
			Map.Boot();
			Assert.True(LocalisationManager.Instance.packageInfos[0].package.IsLoaded);
			OnDemandGameObject box = Newtonsoft.Json.JsonConvert.DeserializeObject<OnDemandGameObject>("{ 'name': 'MessageBox', 'assetBundleName': 'ui' }");
			// The load runs as a coroutine on the Session object; the reference reports Finished
			// when it is done.
			Session.Instance.StartCoroutine(OnDemandReferenceLoader.Load(new List<IOnDemandReference> { box }));
			Map.Until(() => box.Finished, "the box prefab");
			Assert.NotNull(box.GetReference().GetComponent<MessageBox>());
			Assert.NotNull(AssetBundles.AssetBundleManager.GetLoadedAssetBundle("ui", out _));
			box.Unload();
			Assert.False(box.IsLoaded);
			// Unloading the reference also unloads its bundle, since the manager no longer has it
			// loaded.
			Assert.Null(AssetBundles.AssetBundleManager.GetLoadedAssetBundle("ui", out _));

			OnDemandGameObject missing = Newtonsoft.Json.JsonConvert.DeserializeObject<OnDemandGameObject>("{ 'name': 'NoSuchWindow', 'assetBundleName': 'ui' }");
			Session.Instance.StartCoroutine(OnDemandReferenceLoader.Load(new List<IOnDemandReference> { missing }));
			// A name that is not in the bundle fails the download and kicks the player out.
			Map.Until(() => SessionState == "KickedOut", "the failed download");
			Map.Until(() => Box() == "Some game data could not be fetched. Check the connection and the free space, then try again.", "the download message");
		}

		[Fact]
		public void AKongregateGuestBindsNoAccountAndSendsNoKongregateId()
		{
			Map.Boot();
			// A guest does not need a check of social-account progress.
			Assert.False(Session.ShouldCheckSocialAccountProgress);
			Session.Instance.BindSocialAccountIfNeeded();
			Session.Instance.SetKongregatePlayerId();
			Settings.Instance.OpenKongregateWindow();
			Commands.Pace(40);
			// Even after these calls, no device on the server is linked to the guest's user id,
			// and no social id is stored for the player.
			Assert.Null(Boot.Server.Store.DeviceOfSocialAccount(KongregateAPI.GetAPI().Services.GetUserId().ToString()));
			Assert.Null(Me.KongregateId);
			Assert.False(Session.ShouldCompleteKongregateLoginObjective);
			Assert.Null(Box());
		}

		[Fact]
		public void ASignedInKongregateUserIsOfferedTheSavedHeroOnASecondDeviceAndTakesItUp()
		{
			// A random user id for each run, so the server has no earlier link for it.
			string user = new System.Random().Next(1, int.MaxValue).ToString();
			// The environment variable signs the client in as this user.
			Environment.SetEnvironmentVariable("GAME_KONGREGATE_USER", user);
			try
			{
				Map.Boot();
				string hero = Session.Instance.PlayerId, device = Session.Instance.DeviceId;
				// The first device's link to the account lands on the server asynchronously.
				Map.Until(() => Boot.Server.Store.DeviceOfSocialAccount(user) == device, "the account linked to this device");
				Assert.Null(Box());

				// Another device signed in to the same account.
				Map.Boot();
				// The second boot is a new device with a new player, until the offer is taken.
				Assert.NotEqual(hero, Session.Instance.PlayerId);
				// The offer names the saved hero's player and fame level (shown one up from the stored 0).
				string offer = string.Format("FE_LOAD_EXISTING_SAVE".Localise(), Boot.Server.Store.Get(hero).Profile["name"], 1);
				Map.Until(() => Box() == offer, "the offer of the saved hero");
				Press("Yes");
				// Taking the offer moves the saved player onto this device while the device keeps
				// its own id.
				Map.Until(() => Map.Loaded() && Session.Instance.PlayerId == hero, "the saved hero on this device");
				Assert.Equal(device, Session.Instance.DeviceId);
			}
			finally
			{
				// Cleared in finally so later tests boot as guests.
				Environment.SetEnvironmentVariable("GAME_KONGREGATE_USER", null);
				// The sign-in's flag lasts the app's run, which ends here.
				Session.ShouldCompleteKongregateLoginObjective = false;
			}
		}

		[Fact]
		public void TheRatingPromptShowsOnlyOnceTheServerAllowsAndTheAnswersReachIt()
		{
			// The calendar (today's reward claimed) is closed first: the prompt waits while it shows. The next start
			// brings the day's daily quests, which the player then did (their objectives done on the server).
			Map.Boot();
			Map.DismissCalendarIntro();
			Map.CloseCalendar();
			// Counts the canvas children whose names begin with the prompt prefab's name, so
			// instances named with "(Clone)" are counted too.
			Func<int> prompts = () => FrontEnd.Instance.FrontEndCanvas.transform.Cast<Transform>().Count(t => t.name.StartsWith(Globals.Instance.ratingPromptPrefab.name));
			Action restart = () =>
			{
				Map.Close();
				Boot.Start();
				Map.Until(Map.Loaded, "the map at the next start");
				Commands.Pace(30);
			};
			Map.Until(() => Me.List("completedOnboardingSteps").Any(x => (string)x == "ob-welcome"), "the welcome step on the server");
			// The daily quests only appear at the start after the welcome step.
			restart();
			foreach (string quest in new[] { "dq-gold-house", "dq-meadow" })
			{
				// Each quest has its own objective id: the meadow quest's win, or the gold house's
				// conversion.
				string objective = quest == "dq-meadow" ? "dq-meadow-win" : "dq-gold-house-convert";
				lock (Boot.Server.Gate)
					Me.Map("activeQuests")[quest]["objectives"] = new Newtonsoft.Json.Linq.JObject { [objective] = new Newtonsoft.Json.Linq.JObject { ["configId"] = objective, ["progress"] = 1 } };
			}

			// The daily quests open by themselves; both are collected and the screen closed: no dungeon is done yet,
			// so the server does not allow the prompt.
			restart();
			Assert.Equal("Active", Map.State(DailyQuestsUI.Instance));
			for (int i = 0; i < 2; i++)
			{
				Assert.StartsWith("clicked", Commands.Execute("click DailyQuestsUI/ui/questsList/questButtonPrefab(Clone)/collectButton"));
				Map.Until(() => Map.State(DailyQuestsUI.Instance) == "ShowRewards", "the quest's rewards");
				// Clicking the screen leaves the rewards view and returns to the list, ready for
				// the next collect.
				Assert.StartsWith("clicked", Commands.Execute("click DailyQuestsUI/ui"));
			}
			Assert.True(DailyQuests.Instance.AllQuestsCompleted());
			Assert.StartsWith("clicked", Commands.Execute("click DailyQuestsUI/ui"));
			Assert.Equal("Inactive", Map.State(DailyQuestsUI.Instance));
			Commands.Pace(20);
			Assert.Equal(0, prompts());

			// After one dungeon (the rules' rateAfterDungeons) the server allows it: at the next start the daily
			// quests, opened from their side button, close onto the prompt.
			lock (Boot.Server.Gate)
				Me.List("completedDungeons").Add("dng-meadow-1");
			restart();
			Assert.StartsWith("clicked", Commands.Execute("click dailyQuestsSideButton"));
			Map.Until(() => Map.State(DailyQuestsUI.Instance) == "Active", "the daily quests");
			Assert.StartsWith("clicked", Commands.Execute("click DailyQuestsUI/ui"));
			Map.Until(() => prompts() == 1, "the rating prompt");
			Commands.Pace(2);
			// Two stars of five: a feedback box takes the stars' place instead of the store opening.
			Assert.StartsWith("clicked", Commands.Execute("click stars/star2"));
			// Picking two stars shows a feedback box instead of opening the store.
			Map.Until(() => Commands.Find("panel/feedback") != null, "the feedback box");
			Assert.StartsWith("typed", Commands.Execute("type panel/feedback More maps please"));
			Assert.StartsWith("clicked", Commands.Execute("click panel/submit"));
			// Submitting closes the prompt.
			Assert.Equal(0, prompts());
			Map.Until(() => Me.Rated && Me.Rating == 2 && Me.Feedback == "More maps please", "the rating and feedback on the server");
		}

		[Fact]
		public void ADailyRewardReminderIsStoredWhileTheRewardWaitsAndDroppedOnPause()
		{
			Map.Boot();
			const System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
			// Reads the private dictionary of stored reminders, keyed by owner.
			System.Collections.IDictionary Stored() => (System.Collections.IDictionary)typeof(NotificationManager).GetField("localNotificationConfigurations", hidden).GetValue(NotificationManager.Instance);
			Assert.Empty(Stored());
			// Today's reward is taken (as the server keeps it after a claim); the next start sees it waiting.
			lock (Boot.Server.Gate)
			{
				Newtonsoft.Json.Linq.JObject daily = Me.Map("dailyLogin");
				((Newtonsoft.Json.Linq.JArray)daily["claimedDailyRewards"]).Add("taken");
				daily["loginPreviousReward"] = Boot.Server.Store.Now.ToUnixTimeSeconds();
			}
			Map.Close();
			Boot.Start();
			Map.Until(Map.Loaded, "the map at the next start");
			// The same dictionary object is kept, so the check after the pause sees it emptied in
			// place.
			System.Collections.IDictionary stored = Stored();
			Map.Until(() => stored.Contains(DailyLogin.Instance.notificationOwner), "the reminder");
			Engine.Pause(true);
			Assert.Empty(stored);
		}

		[Fact]
		public void TheInventoryListsWhatThePlayerHoldsByFilter()
		{
			// A new player holds the start's boosters, materials and wildcards.
			Map.Boot();
			// The mail box stays out of reach: its side button is kept disabled.
			Assert.Equal(1f, FrontEnd.Instance.mailBoxSideButton.GetComponent<UIDesaturate>().CurrentDesaturation);

			// The side button has the loader make the screen from its prefab and open it.
			Assert.StartsWith("clicked", Commands.Execute("click FrontEnd/inventorySideButton"));
			Map.Until(() => Map.State(InventoryUI.Instance) == "Active", "the inventory");
			InventoryUI inventory = InventoryUI.Instance;
			// Each row's quantity text, e.g. "x3".
			Func<string[]> rows = () => inventory.itemList.GetComponentsInChildren<InventoryItemUI>().Select(r => r.quantity.text).ToArray();
			Map.Until(() => rows().Length == 5, "five rows");
			// Sorted as strings, which matches numeric order here because every quantity has a
			// single digit.
			Assert.Equal(new[] { "x1", "x2", "x3", "x3", "x7" }, rows().OrderBy(r => r));
			Click(inventory.filterList.GetComponentsInChildren<InventoryFilterButtonUI>().First(b => b.filter == InventoryUI.EFilter.Materials).button);
			Map.Until(() => rows().Length == 2, "the materials only");
			Assert.Equal(new[] { "x3", "x7" }, rows().OrderBy(r => r));
			Click(inventory.backButton);
			// Going back does more than close the screen: its instance is unloaded, so Instance
			// becomes null.
			Map.Until(() => InventoryUI.Instance == null, "the inventory closed and unloaded");
		}
	}
}
