// Stand-in for UnityEngine.Events (engine not available here): UnityAction delegates and UnityEvents that invoke their listeners.
using System;
using System.Collections.Generic;
using System.Linq;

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

        protected void Add(Delegate d) { if (d != null) listeners.Add(d); }
        protected void Remove(Delegate d) => listeners.RemoveAll(x => x.Equals(d));
        public void RemoveAllListeners() => listeners.Clear();
        protected Delegate[] Snapshot() => (persistentCalls ?? new List<Delegate>()).Concat(listeners).ToArray();
        internal void AddPersistent(Delegate d) { if (d != null) (persistentCalls ??= new List<Delegate>()).Add(d); }
        // A copy made by Instantiate keeps the persistent calls; a call on an object of the copied tree goes to its copy.
        internal void CopyPersistentTo(UnityEventBase copy, Func<object, object> remap)
        {
            foreach (var d in persistentCalls ?? new List<Delegate>())
                copy.AddPersistent(d.Target is UnityEngine.Object o && remap(o) is UnityEngine.Object to && to != o ? Delegate.CreateDelegate(d.GetType(), to, d.Method) : d);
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
        public void Invoke(T0 arg0) { foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (var d in Snapshot()) ((UnityAction<T0, T1>)d)(arg0, arg1); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (var d in Snapshot()) ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) { foreach (var d in Snapshot()) ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3); }
    }
}

namespace UnityEngine.StandIn
{
    // The host's way to wire a scene object's event as the inspector would (a persistent call).
    public static class Persistent
    {
        public static void Add(UnityEngine.Events.UnityEvent e, UnityEngine.Events.UnityAction call) => e.AddPersistent(call);
    }
}
