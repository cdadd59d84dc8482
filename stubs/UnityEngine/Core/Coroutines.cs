// Stand-in for Unity's coroutine scheduler and Invoke timers (engine not available here): stepped once per frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
	internal enum CoWait { None, Frame, Seconds, EndOfFrame, Custom, Routine, Async }

	internal static class Coroutines
	{
		static readonly List<Coroutine> list = new List<Coroutine>();

		internal static void Reset() => list.Clear();

		internal static Coroutine Start(MonoBehaviour mb, IEnumerator routine, string methodName)
		{
			if (routine == null)
			{
				Debug.LogError("StartCoroutine: routine is null");
				return null;
			}
			if (!Object.Alive(mb) || !Runtime.IsLive(mb.owner) || !mb.owner.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + (mb != null ? mb.name : "null") + "' is inactive!");
				return null;
			}
			var co = new Coroutine { owner = mb, root = routine, methodName = methodName };
			co.stack.Push(routine);
			list.Add(co);
			Advance(co);
			return co;
		}

		static void Advance(Coroutine co)
		{
			if (co.done || co.running)
				return;
			co.running = true;
			try
			{
				while (!co.done)
				{
					var top = co.stack.Peek();
					bool moved;
					try
					{
						moved = top.MoveNext();
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						Finish(co);
						return;
					}
					if (co.done)
						return;
					if (!moved)
					{
						co.stack.Pop();
						if (co.stack.Count == 0)
						{
							Finish(co);
							return;
						}
						continue;
					}
					if (Classify(co, top.Current))
						return;
				}
			}
			finally
			{
				co.running = false;
			}
		}

		static bool Classify(Coroutine co, object y)
		{
			co.frame = Time.frameCount;
			co.waitObj = y;
			switch (y)
			{
				case null:
					co.wait = CoWait.Frame;
					return true;
				case WaitForSeconds ws:
					co.wait = CoWait.Seconds;
					co.until = Time.time + ws.seconds;
					return true;
				case WaitForEndOfFrame _:
					co.wait = CoWait.EndOfFrame;
					return true;
				case CustomYieldInstruction c:
					co.wait = CoWait.Custom;
					return c.keepWaiting;
				case Coroutine other:
					co.wait = CoWait.Routine;
					return !other.done;
				case AsyncOperation op:
					co.wait = CoWait.Async;
					return !op.isDone;
				case IEnumerator nested:
					co.stack.Push(nested);
					co.wait = CoWait.None;
					return false;
				default:
					co.wait = CoWait.Frame;
					return true;
			}
		}

		static bool Ready(Coroutine co)
		{
			switch (co.wait)
			{
				case CoWait.Frame:
					return Time.frameCount > co.frame;
				case CoWait.Seconds:
					return Time.frameCount > co.frame && Time.time >= co.until;
				case CoWait.Custom:
					return Time.frameCount > co.frame && !((CustomYieldInstruction)co.waitObj).keepWaiting;
				case CoWait.Routine:
					return ((Coroutine)co.waitObj).done;
				case CoWait.Async:
					return ((AsyncOperation)co.waitObj).isDone;
				default:
					return false;
			}
		}

		static bool OwnerGone(Coroutine co) => !Object.Alive(co.owner) || !co.owner.owner.activeInHierarchy;

		internal static void Tick(bool endOfFrame)
		{
			foreach (var co in list.ToArray())
			{
				if (co.done)
					continue;
				if (OwnerGone(co))
				{
					Finish(co);
					continue;
				}
				if (endOfFrame ? co.wait == CoWait.EndOfFrame : Ready(co))
					Advance(co);
			}
			list.RemoveAll(c => c.done);
		}

		static void Finish(Coroutine co)
		{
			if (co.done)
				return;
			co.done = true;
			co.stack.Clear();
			foreach (var w in list.ToArray())
				if (!w.done && w.wait == CoWait.Routine && w.waitObj == co && !OwnerGone(w))
					Advance(w);
		}

		internal static void Stop(MonoBehaviour mb, Coroutine co)
		{
			// The behaviour argument is ignored in this stub, so any behaviour can stop any
			// coroutine; Unity stops a coroutine only through the behaviour that started it.
			if (co != null)
				Finish(co);
		}
		internal static void Stop(MonoBehaviour mb, IEnumerator routine)
		{
			foreach (var co in list.ToArray())
				if (co.owner == mb && !co.done && (co.root == routine || co.stack.Contains(routine)))
					Finish(co);
		}
		internal static void Stop(MonoBehaviour mb, string methodName)
		{
			foreach (var co in list.ToArray())
				if (co.owner == mb && !co.done && co.methodName == methodName)
					Finish(co);
		}
		internal static void StopAll(MonoBehaviour mb)
		{
			foreach (var co in list.ToArray())
				if (ReferenceEquals(co.owner, mb) && !co.done)
					Finish(co);
		}
	}

	internal static class Invokes
	{
		sealed class Entry
		{
			public MonoBehaviour mb;
			public string name;
			public float due, rate;
			public bool gone;
		}
		static readonly List<Entry> list = new List<Entry>();

		internal static void Reset() => list.Clear();

		internal static void Add(MonoBehaviour mb, string name, float time, float rate)
		{
			if (!Reflect.Has(mb, name))
			{
				Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + name + " couldn't be called.");
				return;
			}
			list.Add(new Entry { mb = mb, name = name, due = Time.time + Math.Max(0f, time), rate = rate });
		}

		internal static void Cancel(MonoBehaviour mb, string name)
		{
			foreach (var e in list)
				if (ReferenceEquals(e.mb, mb) && (name == null || e.name == name))
					e.gone = true;
			list.RemoveAll(e => e.gone);
		}

		internal static bool IsInvoking(MonoBehaviour mb, string name) => list.Exists(e => !e.gone && ReferenceEquals(e.mb, mb) && (name == null || e.name == name));

		internal static void Tick()
		{
			foreach (var e in list.ToArray())
			{
				if (e.gone || e.due > Time.time)
					continue;
				if (!Object.Alive(e.mb))
				{
					e.gone = true;
					continue;
				}
				if (e.rate > 0f)
					e.due = Math.Max(e.due + e.rate, Time.time - e.rate * 10f);
				else
					e.gone = true;
				Reflect.CallByName(e.mb, e.name);
			}
			list.RemoveAll(e => e.gone);
		}
	}
}
