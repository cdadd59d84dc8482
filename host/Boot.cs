// Builds what Unity would load: the boot scene's objects (with their state machines) and the scenes the code
// loads by name. Objects whose class is not in the build yet are skipped.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Host
{
	public static class Boot
	{
		// The boot scene's objects, in creation order, with the state machine table each one carries.
		static readonly (string type, string table)[] bootObjects =
		{
			("HTTPRequestManager", null), ("AsyncLevelLoader", null), ("ConnectingUI", null), ("MessageBoxManager", null),
			("LocalisationManager", null), ("ConfigPatchManager", null), ("ContentDownloader", null), ("CommandManager", null),
			("KongregateGameObject", null), ("MusicManager", null), ("SoundManager", null), ("NotificationManager", null),
			("ReceivedRewardsManager", null), ("PendingRewardsManager", null), ("BragManager", null), ("ProgressEvents", null),
			("ButtonInputManager", null), ("DungeonFlow", "DungeonFlow"), ("DungeonCompletion", "DungeonCompletion"),
			("GameFlow", "GameFlow"), ("Session", "Session"),
		};

		static readonly string[] scenes = { "empty", "startup", "eventsystem", "WorldMap_01", "frontend", "gff_hybrid_double_trouble" };

		public static Type GameType(string name)
		{
			return typeof(StateMachine).Assembly.GetType(name);
		}

		public static void Start()
		{
			foreach (string scene in scenes)
				Engine.RegisterScene(scene, () => { });
			Engine.Build(() =>
			{
				foreach (var (typeName, table) in bootObjects)
				{
					Type type = GameType(typeName);
					if (type == null)
						continue;
					GameObject go = new GameObject(typeName);
					Component c = go.AddComponent(type);
					Blanks.Fill(c);
					if (table != null)
						StateMachines.Attach(go, table);
				}
			});
			Debug.Log("boot objects: " + string.Join(", ", Engine.AllLiveObjects().Where(g => g.transform.parent == null).Select(g => g.name)));
			Commands.Pace(10);
		}
	}
}
