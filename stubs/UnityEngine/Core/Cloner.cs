// Stand-in for Unity's Instantiate (engine not available here): copies a GameObject tree and its serialized fields, remapping inner references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
	internal static class Cloner
	{
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static readonly Dictionary<Type, FieldInfo[]> serializedFieldsByType = new Dictionary<Type, FieldInfo[]>();

		static bool IsStub(Type t) => t.Assembly == typeof(Object).Assembly;

		internal static bool Serialized(FieldInfo f) =>
			!f.IsStatic && !f.IsLiteral && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType)
			&& (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || IsStub(f.DeclaringType));

		internal static FieldInfo[] SerializedFields(Type type)
		{
			lock (serializedFieldsByType)
			{
				if (serializedFieldsByType.TryGetValue(type, out var fields))
					return fields;
				var list = new List<FieldInfo>();
				for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
					foreach (var f in t.GetFields(Flags))
						if (Serialized(f))
							list.Add(f);
				return serializedFieldsByType[type] = list.ToArray();
			}
		}

		sealed class ReferenceComparer : IEqualityComparer<object>
		{
			public static readonly ReferenceComparer Instance = new ReferenceComparer();
			public new bool Equals(object a, object b) => ReferenceEquals(a, b);
			public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
		}

		internal static object New(Type t)
		{
			try
			{
				return Activator.CreateInstance(t, true);
			}
			catch (MissingMethodException)
			{
				return RuntimeHelpers.GetUninitializedObject(t);
			}
		}

		internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
		{
			(src as ISerializationCallbackReceiver)?.OnBeforeSerialize();
			foreach (var f in SerializedFields(src.GetType()))
				f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
			if (src is Events.UnityEventBase e)
				e.CopyPersistentTo((Events.UnityEventBase)dst, o => map.TryGetValue(o, out var m) ? m : o);
			(dst as ISerializationCallbackReceiver)?.OnAfterDeserialize();
		}

		static object CopyValue(object v, Dictionary<object, object> map, int depth)
		{
			if (v == null)
				return null;
			if (v is Object o)
				return map.TryGetValue(o, out var m) ? m : o;
			var t = v.GetType();
			if (t.IsPrimitive || t.IsEnum || v is string || v is decimal || t.IsValueType || v is Type)
				return v;
			if (v is Delegate || depth > 12)
				return null;
			if (map.TryGetValue(v, out var done))
				return done;
			if (v is Array arr)
			{
				var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
				map[v] = copy;
				for (int i = 0; i < arr.Length; i++)
					copy.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
				return copy;
			}
			// This stub copies dictionary entries into the clone; Unity does not serialize
			// dictionaries, so there a cloned dictionary field keeps whatever its field
			// initializer gives.
			if (v is IDictionary dict)
			{
				var copy = (IDictionary)New(t);
				map[v] = copy;
				foreach (DictionaryEntry e in dict)
					copy[CopyValue(e.Key, map, depth + 1)] = CopyValue(e.Value, map, depth + 1);
				return copy;
			}
			if (v is IList list && t.IsGenericType)
			{
				var copy = (IList)New(t);
				map[v] = copy;
				foreach (var e in list)
					if (!(e is Delegate))
						copy.Add(CopyValue(e, map, depth + 1));
				return copy;
			}
			if (v is IEnumerable && t.Namespace != null && t.Namespace.StartsWith("System"))
			{
				var add = t.GetMethod("Add");
				if (add == null || add.GetParameters().Length != 1)
					return v;
				var copy = New(t);
				map[v] = copy;
				foreach (var e in (IEnumerable)v)
					add.Invoke(copy, new[] { CopyValue(e, map, depth + 1) });
				return copy;
			}
			// A plain class without [Serializable] is set to null in the clone here; in Unity such
			// a field is not serialized and keeps the value the new object's own initializer gave
			// it.
			if (!t.IsDefined(typeof(SerializableAttribute), false) && !IsStub(t))
				return null;
			var obj = New(t);
			map[v] = obj;
			CopyFields(v, obj, map, depth + 1);
			return obj;
		}

		static GameObject CloneGo(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
		{
			var go = new GameObject(src.name, src.tr is RectTransform, false);
			go.activeSelfValue = src.activeSelfValue;
			go.tag = src.tag;
			go.layer = src.layer;
			go.blankPrefab = src.blankPrefab;
			map[src] = go;
			map[src.tr] = go.tr;
			go.tr.CopyLocal(src.tr);
			if (src.tr is RectTransform sr)
				((RectTransform)go.tr).CopyRect(sr);
			foreach (var c in src.components)
			{
				if (c is Transform || c.destroyed)
					continue;
				var copy = (Component)New(c.GetType());
				copy.owner = go;
				go.components.Add(copy);
				map[c] = copy;
				pairs.Add(new KeyValuePair<Component, Component>(c, copy));
			}
			foreach (var ch in src.tr.children)
			{
				if (ch.destroyed)
					continue;
				var cc = CloneGo(ch.owner, map, pairs);
				cc.tr.parentTr = go.tr;
				go.tr.children.Add(cc.tr);
			}
			return go;
		}

		internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
		{
			if (!Object.Alive(original))
				throw new ArgumentException("The Object you want to instantiate is null.");
			var map = new Dictionary<object, object>(ReferenceComparer.Instance);
			var srcGo = original as GameObject ?? (original as Component)?.owner;
			if (srcGo == null)
			{
				var copy = (Object)New(original.GetType());
				CopyFields(original, copy, map, 0);
				copy.name = original.name + "(Clone)";
				return copy;
			}
			Runtime.Suspend();
			GameObject root;
			try
			{
				var pairs = new List<KeyValuePair<Component, Component>>();
				root = CloneGo(srcGo, map, pairs);
				root.name = srcGo.name + "(Clone)";
				foreach (var p in pairs)
				{
					if (p.Key is Behaviour b)
						((Behaviour)p.Value).CopyEnabled(b);
					CopyFields(p.Key, p.Value, map, 0);
				}
				if (worldStays && parent != null && !pos.HasValue && Runtime.IsLive(srcGo))
				{
					root.tr.position = srcGo.tr.position;
					root.tr.rotation = srcGo.tr.rotation;
					root.tr.localScale = srcGo.tr.lossyScale;
				}
				if (parent != null)
					root.tr.SetParent(parent, worldStays);
				if (pos.HasValue)
				{
					root.tr.position = pos.Value;
					root.tr.rotation = rot ?? Quaternion.identity;
				}
				Runtime.Enqueue(root);
			}
			finally
			{
				Runtime.Resume();
			}
			return (Object)map[original];
		}
	}
}
