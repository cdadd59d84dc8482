// Stand-in for a scene's inspector references (engine not available here): fills empty engine-object fields with blank objects.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
	public static class Blanks
	{
		public static GameObject Prefab(string name, bool rect = false) => new GameObject(name, rect, true) { blankPrefab = true };

		public static void Fill(GameObject go, int depth = 3)
		{
			foreach (var c in go.components.ToArray())
				if (!(c is Transform))
					Fill(c, depth);
		}

		public static void Fill(Component c, int depth = 3)
		{
			if (!Object.Alive(c) || depth <= 0)
				return;
			Runtime.Suspend();
			try
			{
				FillFields(c, c.GetType(), c, depth);
			}
			finally
			{
				Runtime.Resume();
			}
		}

		// The references of target: a component, or a [Serializable] class it holds inline (whose engine and UI
		// references the inspector also sets; their blanks go under the component's object).
		static void FillFields(object target, Type type, Component owner, int depth)
		{
			bool inline = !(target is Component);
			for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || f.IsInitOnly)
						continue;
					if (typeof(Object).IsAssignableFrom(f.FieldType) && !((f.GetValue(target) as Object) is Object v && v) && (!inline || f.FieldType.Assembly == typeof(Object).Assembly))
					{
						var blank = Make(f.FieldType, f.Name, owner, depth);
						if (blank != null)
							f.SetValue(target, blank);
					}
					else if (depth > 1 && f.FieldType.IsClass && f.FieldType.IsDefined(typeof(SerializableAttribute), false) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(f.FieldType)
						&& !typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(target) is object held)
						FillFields(held, f.FieldType, owner, depth - 1);
				}
		}

		// Unity's serializer leaves no serialized field of a game type null: strings are "", lists and arrays
		// empty, AnimationCurves and [Serializable] classes constructed (nested, a few levels deep).
		internal static void Defaults(object o, int depth = 5)
		{
			for (var t = o.GetType(); depth > 0 && t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || f.GetValue(o) != null)
						continue;
					Type ft = f.FieldType;
					object v = null;
					if (ft == typeof(string))
						v = "";
					else if (ft.IsArray && ft.GetArrayRank() == 1)
						v = Array.CreateInstance(ft.GetElementType(), 0);
					else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) || ft == typeof(AnimationCurve))
						v = Activator.CreateInstance(ft);
					else if (ft.IsClass && !ft.IsAbstract && ft.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(ft) && !typeof(Delegate).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) != null)
						Defaults(v = Activator.CreateInstance(ft), depth - 1);
					if (v != null)
						f.SetValue(o, v);
				}
		}

		static Object Make(Type type, string name, Component owner, int depth)
		{
			bool prefab = name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
			if (type == typeof(GameObject))
				return prefab ? Prefab(name, owner.transform is RectTransform) : Child(owner, name, type);
			// A field typed as any layout group holds a concrete one in the scene: a vertical list stands in.
			if (type == typeof(UI.LayoutGroup) || type == typeof(UI.HorizontalOrVerticalLayoutGroup))
				type = typeof(UI.VerticalLayoutGroup);
			if (typeof(Component).IsAssignableFrom(type))
			{
				if (type.IsAbstract)
					return null;
				GameObject go = prefab ? Prefab(name, owner.transform is RectTransform) : Child(owner, name, type);
				var comp = go.AddComponent(type);
				if (!(comp is Transform))
					Fill(comp, depth - 1);
				return comp;
			}
			if (type.IsAbstract || type == typeof(Object))
				return null;
			if (typeof(ScriptableObject).IsAssignableFrom(type))
				return ScriptableObject.CreateInstance(type);
			if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
				return null;
			var asset = (Object)Activator.CreateInstance(type, true);
			asset.name = name;
			return asset;
		}

		// A blank child answers GetComponent<T>() by adding T, as the scene object made for that use would hold it.
		static GameObject Child(Component owner, string name, Type type)
		{
			var go = new GameObject(name, type == typeof(RectTransform) || owner.transform is RectTransform, !Runtime.IsLive(owner.gameObject)) { blankPrefab = true };
			go.tr.SetParent(owner.transform, false);
			return go;
		}
	}
}
