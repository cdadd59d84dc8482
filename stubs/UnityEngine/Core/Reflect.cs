// Stand-in for Unity's message dispatch (engine not available here): finds methods by name at any access level, cached per type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
	internal static class Reflect
	{
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static readonly Dictionary<(Type, string), List<MethodInfo>> cache = new Dictionary<(Type, string), List<MethodInfo>>();

		static List<MethodInfo> Methods(Type type, string name)
		{
			if (cache.TryGetValue((type, name), out var list))
				return list;
			list = new List<MethodInfo>();
			for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
				foreach (var m in t.GetMethods(Flags))
					if (m.Name == name && !m.IsGenericMethodDefinition && !list.Exists(o => o.GetBaseDefinition() == m.GetBaseDefinition() || SameParams(o, m)))
						list.Add(m);
			cache[(type, name)] = list;
			return list;
		}

		static bool SameParams(MethodInfo a, MethodInfo b)
		{
			var pa = a.GetParameters();
			var pb = b.GetParameters();
			if (pa.Length != pb.Length)
				return false;
			for (int i = 0; i < pa.Length; i++)
				if (pa[i].ParameterType != pb[i].ParameterType)
					return false;
			return true;
		}

		static MethodInfo Pick(object target, string name, object value, bool allowOne)
		{
			MethodInfo zero = null, one = null;
			foreach (var m in Methods(target.GetType(), name))
			{
				var ps = m.GetParameters();
				if (ps.Length == 0 && zero == null)
					zero = m;
				else if (ps.Length == 1 && allowOne && one == null && (value == null ? true : ps[0].ParameterType.IsInstanceOfType(value)))
					one = m;
			}
			return value != null ? one ?? zero : zero ?? one;
		}

		internal static object Call(MethodInfo m, object target, object value)
		{
			var ps = m.GetParameters();
			object[] args = null;
			if (ps.Length == 1)
			{
				var pt = ps[0].ParameterType;
				args = new[] { value ?? (pt.IsValueType ? Activator.CreateInstance(pt) : null) };
			}
			try
			{
				return m.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return null;
			}
		}

		internal static void Lifecycle(MonoBehaviour mb, string name, object arg = null)
		{
			var m = Pick(mb, name, arg, arg != null);
			if (m == null)
				return;
			var r = Call(m, mb, arg);
			// Only a Start that returns IEnumerator runs as a coroutine, and any other name whose
			// method returns one has the result dropped. Unity also runs collision and trigger
			// callbacks written as coroutines.
			if (r is IEnumerator e && name == "Start")
				Coroutines.Start(mb, e, null);
		}

		internal static bool Has(object target, string name) => Methods(target.GetType(), name).Count > 0;

		internal static bool Message(GameObject go, string name, object value)
		{
			bool any = false;
			foreach (var c in go.components.ToArray())
			{
				if (!(c is MonoBehaviour) || c.destroyed)
					continue;
				var m = Pick(c, name, value, true);
				if (m == null)
					continue;
				any = true;
				Call(m, c, value);
			}
			return any;
		}

		internal static object CallForResult(object target, string name, object value)
		{
			var m = Pick(target, name, value, true);
			return m == null ? null : Call(m, target, value);
		}

		internal static bool CallByName(object target, string name)
		{
			var m = Pick(target, name, null, false);
			if (m == null)
				return false;
			Call(m, target, null);
			return true;
		}
	}
}
