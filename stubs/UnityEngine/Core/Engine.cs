// Stand-in for the Unity player itself (engine not available here): the host's handle on settings, scenes and the frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
	public static class Engine
	{
		public static class Settings
		{
			static string dataPath, contentPath;
			public static float FrameStep { get; set; } = 1f / 30f;
			// The project's script execution order: type name -> order (lower starts first, default 0).
			public static Dictionary<string, int> ExecutionOrder { get; } = new Dictionary<string, int>();
			public static string DataPath
			{
				get => dataPath ??= Environment.GetEnvironmentVariable("GAME_DATA_DIR") is string s && s.Length > 0 ? s : Path.Combine(Directory.GetCurrentDirectory(), "data");
				set => dataPath = value;
			}
			public static string ContentPath
			{
				get => contentPath ??= Environment.GetEnvironmentVariable("GAME_CONTENT_DIR") is string s && s.Length > 0 ? s : FindUp("content");
				set
				{
					contentPath = value;
					Prefabs.Clear();
				}
			}
			static string FindUp(string folder)
			{
				foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
					for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
						if (Directory.Exists(Path.Combine(d.FullName, folder)))
							return Path.Combine(d.FullName, folder);
				return Path.Combine(Directory.GetCurrentDirectory(), folder);
			}
		}

		static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
		public static void Post(Action action) => posted.Enqueue(action);

		public static event Action<string> OnLog;
		internal static void Log(string line) => OnLog?.Invoke(line);
		public static bool QuitRequested { get; internal set; }
		public static bool InFrame { get; private set; }

		public static void RegisterScene(string name, Action build) => Scenes.builders[name] = build;
		public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => Scenes.LoadNow(name, mode);

		public static void Build(Action build)
		{
			Runtime.Suspend();
			try
			{
				build();
			}
			finally
			{
				Runtime.Resume();
			}
		}

		public static void Step()
		{
			InFrame = true;
			try
			{
				Time.Advance(Settings.FrameStep);
				while (posted.TryDequeue(out var action))
				{
					try
					{
						action();
					}
					catch (Exception e)
					{
						Debug.LogException(e);
					}
				}
				Scenes.Process();
				Runtime.RunStarts();
				// FixedUpdate runs exactly once per step in this stub; Unity runs it zero or more
				// times a frame, once for each fixed timestep that has passed.
				Runtime.CallAll("FixedUpdate");
				Runtime.CallAll("Update");
				Coroutines.Tick(false);
				Invokes.Tick();
				Runtime.CallAll("LateUpdate");
				// Unity destroys after the update loop, before rendering; end-of-frame coroutines come after rendering.
				Runtime.ProcessDestroys();
				Coroutines.Tick(true);
				Runtime.Compact();
			}
			finally
			{
				InFrame = false;
			}
		}

		public static void RunFrames(int n)
		{
			for (int i = 0; i < n; i++)
				Step();
		}

		public static void Pause(bool paused) => Runtime.CallAll("OnApplicationPause", paused);
		public static void Quit()
		{
			QuitRequested = true;
			Runtime.CallAll("OnApplicationQuit");
		}

		public static void Reset()
		{
			Runtime.Reset();
			posted.Clear();
			Coroutines.Reset();
			Invokes.Reset();
			Scenes.Reset();
			Prefabs.Clear();
			PlayerPrefs.ClearCache();
			SceneManager.ClearEvents();
			Time.Reset();
			QuitRequested = false;
		}

		public static List<GameObject> AllLiveObjects() => Runtime.all.FindAll(g => !g.destroyed);
	}
}
