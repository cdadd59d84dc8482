// Builds what Unity would load: the boot scene's objects (with their state machines) and the scenes the code
// loads by name; starts the game server's stand-in and points the game's hosts at it.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Host
{
	public static class Boot
	{
		// Setting: the key the server stand-in signs with (HTTPRequestManager's own key).
		public static string SigningKey = Environment.GetEnvironmentVariable("GAME_SIGNING_KEY") ?? "YOUR_SERVER_SIGNING_KEY";
		public static GameServer.Server Server;

		// The boot scene's objects, in creation order, with the state machine table each one carries.
		static readonly (string type, string table)[] bootObjects =
		{
			("HTTPRequestManager", null), ("AsyncLevelLoader", null), ("ConnectingUI", null), ("MessageBoxManager", null),
			("LocalisationManager", null), ("ConfigPatchManager", null), ("ContentDownloader", null), ("CommandManager", null),
			("KongregateGameObject", null), ("MusicManager", null), ("SoundManager", null), ("NotificationManager", null),
			("ReceivedRewardsManager", null), ("PendingRewardsManager", null), ("BragManager", null), ("ProgressEvents", null),
			("ButtonInputManager", null), ("DungeonFlow", "DungeonFlow"), ("DungeonCompletion", "DungeonCompletion"),
			("Session", "Session"),
		};

		public static Type GameType(string name)
		{
			return typeof(StateMachine).Assembly.GetType(name);
		}

		// Starts the server stand-in unless GAME_SERVER already names one.
		public static void StartServer()
		{
			if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GAME_SERVER")))
				return;
			int.TryParse(Environment.GetEnvironmentVariable("GAME_SERVER_PORT"), out int port);
			Server = new GameServer.Server(port, SigningKey, Engine.Settings.ContentPath, line => Console.WriteLine("[server] " + line));
			System.IO.Directory.CreateDirectory(Engine.Settings.DataPath);
			Server.SavePath = System.IO.Path.Combine(Engine.Settings.DataPath, "server.json");
			Server.Start();
			Environment.SetEnvironmentVariable("GAME_SERVER", Server.Address);
		}

		// A boot object is its prefab from content/boot when there is one (the data its scene holds), else a
		// blank object carrying its component; inspector references still empty are filled with blanks.
		static GameObject CreateBootObject(string typeName, string table)
		{
			GameObject prefab = Resources.Load<GameObject>("boot/" + typeName);
			GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject(typeName);
			go.name = typeName;
			Type type = GameType(typeName);
			if (go.GetComponent(type) == null)
				go.AddComponent(type);
			Blanks.Fill(go);
			if (table != null)
				StateMachines.Attach(go, table);
			return go;
		}

		// The prefab names listed in content/<folder>/list.txt, in order.
		public static string[] ContentList(string folder)
		{
			string path = System.IO.Path.Combine(Engine.Settings.ContentPath, folder, "list.txt");
			return System.IO.File.Exists(path) ? System.IO.File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray() : new string[0];
		}

		// The card prefab's effects (art) that the screens and fights play on it: blank placeholders.
		public static void CardParticles(CardButtonNew card)
		{
			foreach (string effect in new[] { "Fuse", "Evolve", "Buffed", "Debuffed", "Haste", "Slow", "Tap", "Targeted", "TargetedFriendly" })
				card.Particles[effect] = new CardParticleItem { ParticlePrefab = Blanks.Prefab(effect) };
		}

		public static void Start()
		{
			StartServer();
			Scenes.Register();
			// The project's script execution order: state machines enter their start state before the screens use them.
			Engine.Settings.ExecutionOrder["StateMachine"] = -100;
			Engine.Build(() =>
			{
				GameObject session = null;
				foreach (var (typeName, table) in bootObjects)
					session = CreateBootObject(typeName, table);
				session.GetComponent<Session>().sessionObjectPrefabs = ContentList("session").Select(name => Resources.Load<GameObject>("session/" + name)).ToList();
				foreach (GameObject prefab in session.GetComponent<Session>().sessionObjectPrefabs)
					Scenes.Prepare(prefab);
				// Globals holds the UI prefabs the screens instantiate (cards, details windows...): blank UI objects made for that use.
				Globals globals = Resources.Load<GameObject>("session/Globals").GetComponent<Globals>();
				foreach (System.Reflection.FieldInfo f in typeof(Globals).GetFields().Where(f => f.FieldType == typeof(GameObject) && f.GetValue(globals) == null))
					f.SetValue(globals, Blanks.Prefab(f.Name, true));
				Blanks.Fill(globals.gameObject);
				CardParticles(globals.cardPrefab.GetComponent<CardButtonNew>());
				// The location picker's row is the button that goes to its place.
				GoToDungeonButton row = globals.goToRelevantDungeonUIPrefab.GetComponent<GoToRelevantDungeonUI>().dungeonButtonPrefab.GetComponent<GoToDungeonButton>();
				Persistent.Add(row.gameObject.AddComponent<UnityEngine.UI.Button>().onClick, row.Go);
				// Onboarding steps and progress pop-ups are prefabs of their own, each carrying its state machine.
				Onboarding.OnboardingManager onboarding = Resources.Load<GameObject>("session/OnboardingManager").GetComponent<Onboarding.OnboardingManager>();
				foreach (Component prefab in onboarding.steps.Concat(onboarding.unlockedSteps).Cast<Component>().Concat(UnityEngine.Object.FindObjectOfType<ProgressEvents>().ui.Select(p => p == null ? null : p.transform)))
					if (prefab != null)
						Scenes.Prepare(prefab.gameObject);
			});
			Debug.Log("boot objects: " + string.Join(", ", Engine.AllLiveObjects().Where(g => g.transform.parent == null).Select(g => g.name)));
			Commands.Pace(10);
		}
	}
}
