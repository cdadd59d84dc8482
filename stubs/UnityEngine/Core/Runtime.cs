// Stand-in for the Unity player loop (engine not available here): lifecycle calls, destroy queue, scenes and lookups.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
	internal sealed class SceneData
	{
		static int nextHandle;
		public string name;
		public int handle = ++nextHandle;
		public bool isLoaded = true;
	}

	internal static class Runtime
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
		static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly HashSet<Object> destroying = new HashSet<Object>();
		internal static readonly List<SceneData> scenes = new List<SceneData>();
		internal static SceneData active, loading, dontDestroyOnLoad;
		static int suspendDepth;
		static List<GameObject> suspended = new List<GameObject>();

		internal static void Reset()
		{
			foreach (var go in all)
			{
				go.destroyed = true;
				foreach (var c in go.components)
					c.destroyed = true;
			}
			all.Clear();
			behaviours.Clear();
			pendingStart.Clear();
			destroyQueue.Clear();
			destroying.Clear();
			scenes.Clear();
			active = loading = dontDestroyOnLoad = null;
			suspendDepth = 0;
			suspended.Clear();
		}

		internal static bool IsLive(GameObject go) => go != null && go.sceneData != null;

		internal static SceneData Current()
		{
			if (loading != null)
				return loading;
			if (active == null)
			{
				active = new SceneData { name = "boot" };
				scenes.Add(active);
			}
			return active;
		}

		internal static void Register(GameObject go)
		{
			go.sceneData = Current();
			all.Add(go);
		}

		internal static void MoveToScene(GameObject go, SceneData scene)
		{
			if (scene == null || go.sceneData == null || go.sceneData == scene)
				return;
			go.sceneData = scene;
			foreach (var c in go.tr.children)
				MoveToScene(c.owner, scene);
		}

		internal static void DontDestroyOnLoad(Object target)
		{
			var go = target as GameObject ?? (target as Component)?.owner;
			// As in Unity, only a root object is kept across loads; a child stays with its scene.
			if (!IsLive(go) || go.tr.parent != null)
				return;
			if (dontDestroyOnLoad == null)
				dontDestroyOnLoad = new SceneData { name = "DontDestroyOnLoad" };
			MoveToScene(go.tr.root.owner, dontDestroyOnLoad);
		}

		internal static void Suspend() => suspendDepth++;
		internal static void Enqueue(GameObject go)
		{
			if (suspendDepth > 0)
				suspended.Add(go);
			else
				RefreshTree(go);
		}
		internal static void Resume()
		{
			if (--suspendDepth > 0)
				return;
			suspendDepth = 0;
			while (suspended.Count > 0)
			{
				var list = suspended;
				suspended = new List<GameObject>();
				foreach (var go in list)
					if (Object.Alive(go))
						RefreshTree(go);
			}
		}

		internal static void RefreshTree(GameObject go)
		{
			if (!IsLive(go))
				return;
			if (suspendDepth > 0)
			{
				suspended.Add(go);
				return;
			}
			foreach (var c in go.components.ToArray())
				if (c is Behaviour b)
					Refresh(b);
			foreach (var ch in go.tr.children.ToArray())
				if (Object.Alive(ch))
					RefreshTree(ch.owner);
		}

		internal static void Refresh(Behaviour b)
		{
			if (!(b is MonoBehaviour mb) || mb.destroyed || !IsLive(mb.owner) || destroying.Contains(mb.owner))
				return;
			if (suspendDepth > 0)
			{
				suspended.Add(mb.owner);
				return;
			}
			bool activeNow = mb.owner.activeInHierarchy;
			if (activeNow && !mb.awoken)
			{
				mb.awoken = true;
				behaviours.Add(mb);
				Reflect.Lifecycle(mb, "Awake");
				if (mb.destroyed)
					return;
				activeNow = mb.owner.activeInHierarchy;
			}
			bool enabledNow = activeNow && mb.enabled;
			if (enabledNow && !mb.onEnabledCalled)
			{
				mb.onEnabledCalled = true;
				if (!mb.started && !pendingStart.Contains(mb))
					pendingStart.Add(mb);
				Reflect.Lifecycle(mb, "OnEnable");
			}
			else if (!enabledNow && mb.onEnabledCalled)
			{
				mb.onEnabledCalled = false;
				Reflect.Lifecycle(mb, "OnDisable");
			}
			if (!activeNow)
				Coroutines.StopAll(mb);
		}

		internal static void SwapToRect(GameObject go)
		{
			var old = go.tr;
			var rt = new RectTransform { owner = go };
			rt.CopyLocal(old);
			rt.parentTr = old.parentTr;
			if (old.parentTr != null)
				old.parentTr.children[old.parentTr.children.IndexOf(old)] = rt;
			rt.children.AddRange(old.children);
			foreach (var c in rt.children)
				c.parentTr = rt;
			go.components[go.components.IndexOf(old)] = rt;
			go.tr = rt;
			old.destroyed = true;
		}

		internal static void QueueDestroy(Object obj, float t) => destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, t)));

		internal static void ProcessDestroys()
		{
			for (int guard = 0; guard < 100; guard++)
			{
				var due = destroyQueue.FindAll(e => e.Value <= Time.time);
				if (due.Count == 0)
					return;
				destroyQueue.RemoveAll(e => e.Value <= Time.time);
				foreach (var e in due)
					DestroyNow(e.Key);
			}
		}

		static void Subtree(GameObject go, List<GameObject> into)
		{
			into.Add(go);
			foreach (var c in go.tr.children.ToArray())
				Subtree(c.owner, into);
		}

		internal static void DestroyNow(Object obj)
		{
			if (!Object.Alive(obj) || destroying.Contains(obj))
				return;
			if (obj is Transform)
			{
				Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead.");
				return;
			}
			destroying.Add(obj);
			try
			{
				if (obj is GameObject go)
				{
					var list = new List<GameObject>();
					Subtree(go, list);
					foreach (var g in list)
						destroying.Add(g);
					foreach (var g in list)
						foreach (var c in g.components.ToArray())
							if (c is MonoBehaviour mb && mb.onEnabledCalled)
							{
								mb.onEnabledCalled = false;
								Reflect.Lifecycle(mb, "OnDisable");
							}
					foreach (var g in list)
						foreach (var c in g.components.ToArray())
							if (c is MonoBehaviour mb && mb.awoken)
								Reflect.Lifecycle(mb, "OnDestroy");
					go.tr.DetachForDestroy();
					list.Clear();
					Subtree(go, list);
					foreach (var g in list)
					{
						g.destroyed = true;
						foreach (var c in g.components)
							Forget(c);
						destroying.Remove(g);
					}
				}
				else if (obj is Component comp)
				{
					if (comp is MonoBehaviour mb)
					{
						if (mb.onEnabledCalled)
						{
							mb.onEnabledCalled = false;
							Reflect.Lifecycle(mb, "OnDisable");
						}
						if (mb.awoken)
							Reflect.Lifecycle(mb, "OnDestroy");
					}
					comp.owner?.components.Remove(comp);
					Forget(comp);
				}
				else
					obj.destroyed = true;
			}
			finally
			{
				destroying.Remove(obj);
			}
		}

		static void Forget(Component c)
		{
			c.destroyed = true;
			if (c is MonoBehaviour mb)
			{
				Coroutines.StopAll(mb);
				Invokes.Cancel(mb, null);
			}
		}

		internal static void RunStarts()
		{
			for (int pass = 0; pass < 100; pass++)
			{
				var ready = pendingStart.FindAll(m => m.destroyed || m.onEnabledCalled);
				if (ready.Count == 0)
					return;
				pendingStart.RemoveAll(m => m.destroyed || m.onEnabledCalled);
				foreach (var mb in ready.OrderBy(m => Engine.Settings.ExecutionOrder.TryGetValue(m.GetType().Name, out int order) ? order : 0).ToList())
					if (!mb.destroyed && mb.onEnabledCalled && !mb.started)
					{
						mb.started = true;
						Reflect.Lifecycle(mb, "Start");
					}
			}
		}

		internal static void CallAll(string method, object arg = null)
		{
			foreach (var mb in behaviours.ToArray())
				if (!mb.destroyed && mb.onEnabledCalled && mb.started)
					Reflect.Lifecycle(mb, method, arg);
		}

		internal static void Compact()
		{
			behaviours.RemoveAll(b => b.destroyed);
			all.RemoveAll(g => g.destroyed);
		}

		internal static List<GameObject> Roots(SceneData s) => all.FindAll(g => !g.destroyed && g.tr.parentTr == null && g.sceneData == s);

		internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
		{
			foreach (var go in all.ToArray())
			{
				if (go.destroyed || (!includeInactive && !go.activeInHierarchy))
					continue;
				if (type.IsInstanceOfType(go))
					yield return go;
				foreach (var c in go.components.ToArray())
					if (!c.destroyed && type.IsInstanceOfType(c))
						yield return c;
			}
		}

		/// <summary>
		/// "/Hand" also finds a Hand that has a parent here, because the leading slash is dropped.
		/// Any name containing a slash must also start at a root object. In Unity, only a leading
		/// slash requires a root, and "Monster/Arm/Hand" still finds a Monster that is nested.
		/// </summary>
		internal static GameObject FindByName(string name)
		{
			string first = name.TrimStart('/'), rest = null;
			int slash = first.IndexOf('/');
			if (slash >= 0)
			{
				rest = first.Substring(slash + 1);
				first = first.Substring(0, slash);
			}
			foreach (var go in all)
				if (!go.destroyed && go.activeInHierarchy && go.name == first && (slash < 0 || go.tr.parentTr == null))
				{
					if (rest == null)
						return go;
					var t = go.tr.Find(rest);
					if (t != null && t.owner.activeInHierarchy)
						return t.owner;
				}
			return null;
		}

		internal static void UnloadAllBut(SceneData keep)
		{
			foreach (var s in scenes.ToArray())
			{
				if (s == keep)
					continue;
				foreach (var root in Roots(s))
					DestroyNow(root);
				s.isLoaded = false;
				scenes.Remove(s);
			}
		}
	}
}
