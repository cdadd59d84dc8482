// Stand-in for UnityEngine.Events (engine not available here): UnityAction delegates and UnityEvents that invoke their listeners
// and the calls a scene or prefab wires.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    // Listeners added at run time are not serialized (a copied object starts with none); Invoke walks a snapshot
    // so listeners may add or remove listeners while running.
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] private List<Delegate> calls;
        private List<Delegate> listeners => calls ??= new List<Delegate>();
        // Calls wired in the scene or prefab (the inspector's persistent calls): RemoveAllListeners keeps them.
        [NonSerialized] private List<Delegate> persistentCalls;
        // The same, as a prefab file holds them (a target and a method name), copied with the prefab.
        [SerializeField] private List<PersistentCall> m_PersistentCalls;

        protected void Add(Delegate d) { if (d != null) listeners.Add(d); }
        protected void Remove(Delegate d) => listeners.RemoveAll(x => x.Equals(d));
        public void RemoveAllListeners() => listeners.Clear();
        // The prefab's calls run first (given the event's arguments); the delegates are returned for the caller to run.
        protected Delegate[] Snapshot(params object[] args)
        {
            foreach (var call in m_PersistentCalls ?? new List<PersistentCall>())
                call.Invoke(args);
            return (persistentCalls ?? new List<Delegate>()).Concat(listeners).ToArray();
        }
        internal void AddPersistent(Delegate d) { if (d != null) (persistentCalls ??= new List<Delegate>()).Add(d); }
        // A copy made by Instantiate keeps the persistent calls; a call on an object of the copied tree goes to its copy.
        internal void CopyPersistentTo(UnityEventBase copy, Func<object, object> remap)
        {
            foreach (var d in persistentCalls ?? new List<Delegate>())
                copy.AddPersistent(d.Target is UnityEngine.Object o && remap(o) is UnityEngine.Object to && to != o ? Delegate.CreateDelegate(d.GetType(), to, d.Method) : d);
        }
    }

    // A call wired in a prefab: the method of that name on the target (on the first component of a target object that
    // has it), given the call's own string argument if it holds one, else the event's arguments when it takes them.
    [Serializable]
    public class PersistentCall
    {
        public Object target;
        public string method;
        public string argument;

        internal void Invoke(object[] args)
        {
            if (argument != null)
                args = new object[] { argument };
            Object[] owners = target is GameObject go ? go.GetComponents<Component>() : new[] { target };
            foreach (Object owner in owners)
            {
                var m = owner?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.Name == method && (x.GetParameters().Length == 0 || x.GetParameters().Length == args.Length));
                if (m != null)
                {
                    m.Invoke(owner, m.GetParameters().Length == 0 ? null : args);
                    return;
                }
            }
            Debug.LogError("No method " + method + " on " + target);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (var d in Snapshot()) ((UnityAction)d)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (var d in Snapshot(arg0)) ((UnityAction<T0>)d)(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (var d in Snapshot(arg0, arg1)) ((UnityAction<T0, T1>)d)(arg0, arg1); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (var d in Snapshot(arg0, arg1, arg2)) ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) { foreach (var d in Snapshot(arg0, arg1, arg2, arg3)) ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3); }
    }
}

namespace UnityEngine.StandIn
{
    // The host's way to wire a scene object's event as the inspector would (a persistent call).
    public static class Persistent
    {
        public static void Add(UnityEngine.Events.UnityEvent e, UnityEngine.Events.UnityAction call) => e.AddPersistent(call);
        // A method without the event's argument, wired to an event that carries one (a slider's or a toggle's).
        public static void Add<T>(UnityEngine.Events.UnityEvent<T> e, UnityEngine.Events.UnityAction call) => e.AddPersistent((UnityEngine.Events.UnityAction<T>)(_ => call()));
    }
}
