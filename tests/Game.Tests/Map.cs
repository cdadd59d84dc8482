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
			// The previous run ends as the app closing would: its objects are destroyed (OnDisable/OnDestroy
			// run), so static registries such as the camera stack let go of them.
			foreach (GameObject go in Engine.AllLiveObjects().Where(g => g.transform.parent == null).ToList())
				UnityEngine.Object.DestroyImmediate(go);
			Engine.Reset();
			Engine.Settings.DataPath = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
			Host.Boot.Start();
			Assert.True(Commands.PaceUntil(Loaded, 600), "the map did not load; GameFlow is in " + State(GameFlow.Instance));
			Commands.Pace(30);
		}

		// Paced frames until cond holds (fails the test after maxFrames).
		public static void Until(Func<bool> cond, string what, int maxFrames = 600)
		{
			Assert.True(Commands.PaceUntil(cond, maxFrames), "timed out waiting for " + what);
		}
	}
}
