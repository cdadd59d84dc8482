// Stand-in for UnityEngine.GameObject (engine not available here): components, active state, tag/layer, messages.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal Transform tr;
		internal bool activeSelfValue = true;
		internal SceneData sceneData;
		internal bool blankPrefab;
		string tagValue = "Untagged";

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, false, false) { }
		public GameObject(string name, params Type[] components) : this(name, false, false)
		{
			foreach (var t in components)
				AddComponent(t);
		}
		internal GameObject(string name, bool rect, bool asset)
		{
			this.name = name;
			tr = rect ? new RectTransform() : new Transform();
			tr.owner = this;
			components.Add(tr);
			if (!asset)
				Runtime.Register(this);
		}

		public GameObject gameObject => this;
		public Transform transform => tr;
		/// <summary>
		/// Any int is stored in this stub; Unity rejects a layer outside 0 to 31 with an error.
		/// </summary>
		public int layer { get; set; }
		/// <summary>
		/// Any string is accepted in this stub and null or empty becomes Untagged; Unity throws
		/// when the tag is not defined in the project.
		/// </summary>
		public string tag { get => tagValue; set => tagValue = string.IsNullOrEmpty(value) ? "Untagged" : value; }
		public bool CompareTag(string tag) => tagValue == tag;
		public bool activeSelf => activeSelfValue;
		public bool activeInHierarchy => activeSelfValue && (tr.parentTr == null || tr.parentTr.owner.activeInHierarchy);
		public Scene scene => new Scene(sceneData);

		public void SetActive(bool value)
		{
			if (activeSelfValue == value)
				return;
			bool before = activeInHierarchy;
			activeSelfValue = value;
			if (before != activeInHierarchy)
				Runtime.RefreshTree(this);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
			{
				Debug.LogError("AddComponent: cannot add " + type);
				return null;
			}
			if (typeof(Transform).IsAssignableFrom(type))
			{
				if (type == typeof(RectTransform) && !(tr is RectTransform))
					Runtime.SwapToRect(this);
				return tr;
			}
			foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
					if (req != null && !req.IsAbstract && !components.Exists(x => Has(x, req)))
						AddComponent(req);
			var c = (Component)Activator.CreateInstance(type, true);
			Blanks.Defaults(c);
			c.owner = this;
			components.Add(c);
			if (c is Behaviour b)
				Runtime.Refresh(b);
			return c;
		}

		bool Has(Component c, Type t) => Object.Alive(c) && t.IsInstanceOfType(c);

		public T GetComponent<T>()
		{
			foreach (var c in components)
				if (c is T t && Object.Alive(c))
					return t;
			// On a blank prefab a missing concrete component is added and returned, so this lookup
			// never gives null there, whereas Unity returns null for a component the object lacks.
			if (blankPrefab && typeof(Component).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract)
				return (T)(object)AddBlank(typeof(T));
			return default;
		}
		public Component GetComponent(Type type)
		{
			foreach (var c in components)
				if (Has(c, type))
					return c;
			if (blankPrefab && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
				return AddBlank(type);
			return null;
		}
		// A blank answers for T as an object made for that use would: T with its own references filled.
		// Blanks made while waking other blanks are not filled further, so the chain ends.
		static int blankNesting;
		Component AddBlank(Type type)
		{
			Runtime.Suspend();
			blankNesting++;
			try
			{
				var c = AddComponent(type);
				if (!(c is Transform) && blankNesting <= 2)
					Blanks.Fill(c, 2);
				return c;
			}
			finally
			{
				Runtime.Resume();
				blankNesting--;
			}
		}
		public Component GetComponent(string type)
		{
			foreach (var c in components)
				if (Object.Alive(c) && (c.GetType().Name == type || c.GetType().FullName == type))
					return c;
			return null;
		}
		public T[] GetComponents<T>()
		{
			var list = new List<T>();
			GetComponents(list);
			return list.ToArray();
		}
		public void GetComponents<T>(List<T> results)
		{
			results.Clear();
			foreach (var c in components)
				if (c is T t && Object.Alive(c))
					results.Add(t);
		}
		public Component[] GetComponents(Type type)
		{
			var list = new List<Component>();
			GetComponents(type, list);
			return list.ToArray();
		}
		public void GetComponents(Type type, List<Component> results)
		{
			results.Clear();
			foreach (var c in components)
				if (Has(c, type))
					results.Add(c);
		}

		void Collect<T>(bool includeInactive, bool down, List<T> results, bool firstOnly)
		{
			if (!includeInactive && !activeInHierarchy && down)
				return;
			if (includeInactive || activeInHierarchy)
				foreach (var c in components)
					if (c is T t && Object.Alive(c))
					{
						results.Add(t);
						if (firstOnly)
							return;
					}
			if (down)
			{
				foreach (var ch in tr.children.ToArray())
				{
					ch.owner.Collect(includeInactive, true, results, firstOnly);
					if (firstOnly && results.Count > 0)
						return;
				}
			}
			else if (tr.parentTr != null)
				tr.parentTr.owner.Collect(includeInactive, false, results, firstOnly);
		}
		List<T> Walk<T>(bool includeInactive, bool down, bool firstOnly)
		{
			var list = new List<T>();
			Collect(includeInactive, down, list, firstOnly);
			return list;
		}
		static List<Component> OfType(List<Component> all, Type type) => all.FindAll(c => type.IsInstanceOfType(c));

		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive)
		{
			var l = Walk<T>(includeInactive, true, true);
			if (l.Count > 0)
				return l[0];
			return blankPrefab ? GetComponent<T>() : default;
		}
		public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			var l = OfType(Walk<Component>(includeInactive, true, false), type);
			return l.Count > 0 ? l[0] : (blankPrefab ? GetComponent(type) : null);
		}
		public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
		public T GetComponentInParent<T>(bool includeInactive)
		{
			var l = Walk<T>(includeInactive, false, true);
			return l.Count > 0 ? l[0] : default;
		}
		public Component GetComponentInParent(Type type)
		{
			var l = OfType(Walk<Component>(false, false, false), type);
			return l.Count > 0 ? l[0] : null;
		}
		public T[] GetComponentsInChildren<T>() => Walk<T>(false, true, false).ToArray();
		public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk<T>(includeInactive, true, false).ToArray();
		public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
		{
			results.Clear();
			Collect(includeInactive, true, results, false);
		}
		public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
		public Component[] GetComponentsInChildren(Type type, bool includeInactive) => OfType(Walk<Component>(includeInactive, true, false), type).ToArray();

		public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
		public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
		public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!Reflect.Message(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
		public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);
		public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);
		public void BroadcastMessage(string methodName, SendMessageOptions options) => BroadcastMessage(methodName, null, options);
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
		{
			bool any = false;
			foreach (var go in Walk<Transform>(false, true, false))
				any |= Reflect.Message(go.owner, methodName, parameter);
			if (!any && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
		}
		public void SendMessageUpwards(string methodName) => SendMessageUpwards(methodName, null, SendMessageOptions.RequireReceiver);
		public void SendMessageUpwards(string methodName, object value) => SendMessageUpwards(methodName, value, SendMessageOptions.RequireReceiver);
		public void SendMessageUpwards(string methodName, SendMessageOptions options) => SendMessageUpwards(methodName, null, options);
		public void SendMessageUpwards(string methodName, object value, SendMessageOptions options)
		{
			bool any = false;
			foreach (var go in Walk<Transform>(false, false, false))
				any |= Reflect.Message(go.owner, methodName, value);
			if (!any && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessageUpwards " + methodName + " has no receiver!");
		}

		public static GameObject Find(string name) => Runtime.FindByName(name);
	}
}
