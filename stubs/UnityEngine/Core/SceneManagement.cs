// Stand-in for UnityEngine.SceneManagement (engine not available here): scenes are built by host-registered builders.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single = 0, Additive = 1 }

	public struct Scene : IEquatable<Scene>
	{
		readonly SceneData data;
		internal Scene(SceneData data) { this.data = data; }

		public string name => data?.name;
		public bool isLoaded => data != null && data.isLoaded;
		public int handle => data?.handle ?? 0;
		public bool IsValid() => data != null;
		public bool Equals(Scene o) => data == o.data;
		public override bool Equals(object o) => o is Scene s && Equals(s);
		public override int GetHashCode() => handle;
		public static bool operator ==(Scene a, Scene b) => a.data == b.data;
		public static bool operator !=(Scene a, Scene b) => a.data != b.data;
	}

	public static class SceneManager
	{
		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
		public static event UnityAction<Scene> sceneUnloaded;

		public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
		public static void LoadScene(string sceneName, LoadSceneMode mode) => Scenes.Queue(sceneName, mode, null);
		public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
		{
			var op = new AsyncOperation();
			Scenes.Queue(sceneName, mode, op);
			return op;
		}

		internal static void RaiseLoaded(Scene s, LoadSceneMode m) => sceneLoaded?.Invoke(s, m);
		internal static void RaiseUnloaded(Scene s) => sceneUnloaded?.Invoke(s);
		internal static void ClearEvents()
		{
			sceneLoaded = null;
			sceneUnloaded = null;
		}
	}
}

namespace UnityEngine.StandIn
{
	using UnityEngine.SceneManagement;

	internal static class Scenes
	{
		sealed class Pending
		{
			public string name;
			public LoadSceneMode mode;
			public AsyncOperation op;
			public int frame;
		}
		internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
		static readonly List<Pending> pending = new List<Pending>();

		internal static void Reset() => pending.Clear();

		internal static void Queue(string name, LoadSceneMode mode, AsyncOperation op) => pending.Add(new Pending { name = name, mode = mode, op = op, frame = Time.frameCount });

		internal static void Process()
		{
			foreach (var p in pending.ToArray())
			{
				if (p.op != null)
				{
					if (Time.frameCount <= p.frame)
						continue;
					p.op.progress = 0.9f;
					if (!p.op.allowSceneActivation)
						continue;
				}
				pending.Remove(p);
				try
				{
					LoadNow(p.name, p.mode);
					p.op?.Complete();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		internal static void LoadNow(string name, LoadSceneMode mode)
		{
			Debug.Log("Loading scene '" + name + "' (" + mode + ")");
			if (mode == LoadSceneMode.Single)
			{
				var old = new List<SceneData>(Runtime.scenes);
				Runtime.UnloadAllBut(null);
				foreach (var s in old)
					SceneManager.RaiseUnloaded(new Scene(s));
			}
			var data = new SceneData { name = name, isLoaded = false };
			Runtime.scenes.Add(data);
			if (mode == LoadSceneMode.Single || Runtime.active == null)
				Runtime.active = data;
			var prev = Runtime.loading;
			Runtime.loading = data;
			Runtime.Suspend();
			try
			{
				// Here, a name with no registered builder still loads as an empty scene and raises
				// the load events. Unity does not load a scene that is missing from the build
				// settings; it logs an error.
				if (builders.TryGetValue(name, out var build))
					build();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			finally
			{
				Runtime.loading = prev;
				data.isLoaded = true;
				Runtime.Resume();
			}
			if (mode == LoadSceneMode.Single)
				Time.levelLoadTime = Time.time;
			SceneManager.RaiseLoaded(new Scene(data), mode);
		}
	}
}
