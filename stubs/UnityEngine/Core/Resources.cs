// Stand-in for UnityEngine.Resources (engine not available here): loads assets from the content folder.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public static class Resources
	{
		static Object As(Object o, Type type)
		{
			if (o == null || type.IsInstanceOfType(o))
				return o;
			if (o is GameObject go && typeof(Component).IsAssignableFrom(type))
				return go.GetComponent(type);
			return null;
		}
		public static Object Load(string path) => Prefabs.Load(path);
		public static Object Load(string path, Type systemTypeInstance) => As(Prefabs.Load(path, systemTypeInstance), systemTypeInstance);
		public static T Load<T>(string path) where T : Object => (T)As(Prefabs.Load(path, typeof(T)), typeof(T));
		public static T[] LoadAll<T>(string path) where T : Object
		{
			var list = new List<T>();
			foreach (var f in Prefabs.List(path))
				if (As(Prefabs.Load(f), typeof(T)) is T t)
					list.Add(t);
			return list.ToArray();
		}
		/// <summary>
		/// Nothing is unloaded here and the operation is already complete, while Unity frees unused
		/// assets asynchronously.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets()
		{
			var op = new AsyncOperation();
			op.Complete();
			return op;
		}
	}
}
