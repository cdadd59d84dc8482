// Stand-in for UnityEngine.Transform (engine not available here): hierarchy and local/world position, rotation, scale.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform parentTr;
		internal readonly List<Transform> children = new List<Transform>();
		Vector3 lp, ls = Vector3.one;
		Quaternion lr = Quaternion.identity;

		public Transform parent { get => parentTr; set => SetParent(value, true); }
		public Transform root => parentTr == null ? this : parentTr.root;
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

		public void SetParent(Transform p) => SetParent(p, true);
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == this || (p != null && p.IsChildOf(this)))
			{
				Debug.LogError("SetParent: cannot parent " + name + " under itself");
				return;
			}
			Vector3 wp = position, wsc = lossyScale;
			Quaternion wr = rotation;
			bool wasActive = owner.activeInHierarchy;
			if (parentTr != null)
				parentTr.children.Remove(this);
			parentTr = p;
			if (p != null)
			{
				p.children.Add(this);
				Runtime.MoveToScene(owner, p.owner.sceneData);
			}
			if (worldPositionStays)
			{
				rotation = wr;
				position = wp;
				Vector3 ps = p != null ? p.lossyScale : Vector3.one;
				ls = new Vector3(Div(wsc.x, ps.x), Div(wsc.y, ps.y), Div(wsc.z, ps.z));
			}
			if (wasActive != owner.activeInHierarchy)
				Runtime.RefreshTree(owner);
		}
		internal void CopyLocal(Transform o)
		{
			lp = o.lp;
			lr = o.lr;
			ls = o.ls;
		}
		internal void DetachForDestroy()
		{
			if (parentTr != null)
				parentTr.children.Remove(this);
			parentTr = null;
		}
		public void DetachChildren()
		{
			foreach (var c in children.ToArray())
				c.SetParent(null, true);
		}
		public bool IsChildOf(Transform p)
		{
			for (var t = this; t != null; t = t.parentTr)
				if (t == p)
					return true;
			return false;
		}
		public Transform Find(string n)
		{
			Transform cur = this;
			foreach (var part in n.Split('/'))
			{
				Transform next = null;
				foreach (var c in cur.children)
					if (c.owner.name == part && Object.Alive(c))
					{
						next = c;
						break;
					}
				if (next == null)
					return null;
				cur = next;
			}
			return cur;
		}
		public void SetSiblingIndex(int index)
		{
			// In this stub, a root transform keeps its place. In Unity, SetSiblingIndex on a root
			// reorders it among the scene's root objects.
			if (parentTr == null)
				return;
			var list = parentTr.children;
			list.Remove(this);
			list.Insert(System.Math.Max(0, System.Math.Min(index, list.Count)), this);
		}
		public void SetAsFirstSibling() => SetSiblingIndex(0);
		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

		public Vector3 localPosition { get => lp; set => lp = value; }
		public Quaternion localRotation { get => lr; set => lr = value; }
		public Vector3 localScale { get => ls; set => ls = value; }
		public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
		public Vector3 position
		{
			get => parentTr == null ? lp : parentTr.TransformPoint(lp);
			set => lp = parentTr == null ? value : parentTr.InverseTransformPoint(value);
		}
		public Quaternion rotation
		{
			get => parentTr == null ? lr : parentTr.rotation * lr;
			set => lr = parentTr == null ? value : Quaternion.Inverse(parentTr.rotation) * value;
		}
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
		public Vector3 lossyScale => parentTr == null ? ls : Vector3.Scale(parentTr.lossyScale, ls);
		public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
		public Vector3 up => rotation * Vector3.up;
		public Vector3 right => rotation * Vector3.right;

		static float Div(float a, float b) => b == 0f ? 0f : a / b;

		public Vector3 TransformPoint(Vector3 p)
		{
			Vector3 l = lp + lr * Vector3.Scale(ls, p);
			return parentTr == null ? l : parentTr.TransformPoint(l);
		}
		public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 l = parentTr == null ? p : parentTr.InverseTransformPoint(p);
			Vector3 u = Quaternion.Inverse(lr) * (l - lp);
			return new Vector3(Div(u.x, ls.x), Div(u.y, ls.y), Div(u.z, ls.z));
		}
		public Vector3 TransformDirection(Vector3 d) => rotation * d;
		public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);

		public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
		public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
		public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 d = worldPosition - position;
			if (d.sqrMagnitude > 0f)
				rotation = Quaternion.LookRotation(d, worldUp);
		}
		public void Translate(Vector3 translation) => Translate(translation, Space.Self);
		public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
		public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
		public void Rotate(Vector3 eulers, Space relativeTo)
		{
			var q = Quaternion.Euler(eulers);
			if (relativeTo == Space.Self)
				lr = lr * q;
			else
				rotation = q * rotation;
		}
		public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
		public void Rotate(Vector3 axis, float angle, Space relativeTo)
		{
			if (relativeTo == Space.Self)
				lr = lr * Quaternion.AngleAxis(angle, axis);
			else
				rotation = Quaternion.AngleAxis(angle, axis) * rotation;
		}
	}

	public enum Space { World = 0, Self = 1 }
}
