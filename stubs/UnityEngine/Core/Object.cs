// Stand-in for UnityEngine.Object (engine not available here): Unity's null rule, names, Instantiate, Destroy, Find.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public class Object
	{
		static int nextId;
		internal bool destroyed;
		internal int instanceId = ++nextId;
		string objName = "";

		public virtual string name { get => objName; set => objName = value ?? ""; }

		public int GetInstanceID() => instanceId;
		public override string ToString() => destroyed ? "null" : name + " (" + GetType().Name + ")";
		public override bool Equals(object other) => other is Object o ? this == o : (other == null && destroyed);
		public override int GetHashCode() => instanceId;

		internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

		public static bool operator ==(Object a, Object b)
		{
			bool an = !Alive(a), bn = !Alive(b);
			if (an || bn)
				return an && bn && (ReferenceEquals(a, null) || ReferenceEquals(b, null) || ReferenceEquals(a, b));
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => Alive(o);

		internal Object CloneShallow()
		{
			var c = (Object)MemberwiseClone();
			c.instanceId = ++nextId;
			c.destroyed = false;
			return c;
		}

		public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);
		public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);
		public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, position, rotation);
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, true, position, rotation);
		public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if (!Alive(obj))
				return;
			Runtime.QueueDestroy(obj, t);
		}
		public static void DestroyImmediate(Object obj) => Runtime.DestroyNow(obj);
		/// <summary>
		/// allowDestroyingAssets is ignored, so this stub destroys whatever it is given, while
		/// Unity refuses to destroy an asset unless the flag is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Runtime.DestroyNow(obj);
		public static void DontDestroyOnLoad(Object target) => Runtime.DontDestroyOnLoad(target);

		public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
		public static Object FindObjectOfType(Type type)
		{
			foreach (var o in Runtime.FindAll(type, false))
				return o;
			return null;
		}
		public static T[] FindObjectsOfType<T>() where T : Object
		{
			var list = new List<T>();
			foreach (var o in Runtime.FindAll(typeof(T), false))
				list.Add((T)o);
			return list.ToArray();
		}
		public static Object[] FindObjectsOfType(Type type) => new List<Object>(Runtime.FindAll(type, false)).ToArray();
	}
}
