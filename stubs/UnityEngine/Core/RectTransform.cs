// Stand-in for UnityEngine.RectTransform (engine not available here): anchors, pivot, size and the rect they make.
namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Axis { Horizontal = 0, Vertical = 1 }

		Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
		Vector2 size = new Vector2(100f, 100f);

		internal void CopyRect(RectTransform o)
		{
			aMin = o.aMin;
			aMax = o.aMax;
			piv = o.piv;
			size = o.size;
		}

		public Vector2 anchorMin { get => aMin; set { var ap = anchoredPosition; aMin = value; anchoredPosition = ap; } }
		public Vector2 anchorMax { get => aMax; set { var ap = anchoredPosition; aMax = value; anchoredPosition = ap; } }
		public Vector2 pivot { get => piv; set => piv = value; }
		public Vector2 sizeDelta { get => size; set => size = value; }

		Vector2 ParentSize => parentTr is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
		Vector2 AnchorRef
		{
			get
			{
				if (!(parentTr is RectTransform p))
					return Vector2.zero;
				Rect pr = p.rect;
				return new Vector2(pr.xMin + pr.width * (aMin.x + (aMax.x - aMin.x) * piv.x), pr.yMin + pr.height * (aMin.y + (aMax.y - aMin.y) * piv.y));
			}
		}
		public Vector2 anchoredPosition
		{
			get { var r = AnchorRef; var l = localPosition; return new Vector2(l.x - r.x, l.y - r.y); }
			set { var r = AnchorRef; localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
		}
		public Rect rect
		{
			get
			{
				Vector2 ps = ParentSize;
				float w = ps.x * (aMax.x - aMin.x) + size.x, h = ps.y * (aMax.y - aMin.y) + size.y;
				return new Rect(-piv.x * w, -piv.y * h, w, h);
			}
		}
		public Vector2 offsetMin
		{
			get => anchoredPosition - size * piv;
			set { Vector2 max = offsetMax; size = max - value; anchoredPosition = value + size * piv; }
		}
		public Vector2 offsetMax
		{
			get => anchoredPosition + size * (new Vector2(1f, 1f) - piv);
			set { Vector2 min = offsetMin; size = value - min; anchoredPosition = min + size * piv; }
		}
		public void SetSizeWithCurrentAnchors(Axis axis, float s)
		{
			Vector2 ps = ParentSize;
			if (axis == Axis.Horizontal)
				size = new Vector2(s - ps.x * (aMax.x - aMin.x), size.y);
			else
				size = new Vector2(size.x, s - ps.y * (aMax.y - aMin.y));
		}
		/// <summary>
		/// This method is private here, while Unity's GetLocalCorners is public.
		/// </summary>
		void GetLocalCorners(Vector3[] corners)
		{
			Rect r = rect;
			corners[0] = new Vector3(r.xMin, r.yMin, 0f);
			corners[1] = new Vector3(r.xMin, r.yMax, 0f);
			corners[2] = new Vector3(r.xMax, r.yMax, 0f);
			corners[3] = new Vector3(r.xMax, r.yMin, 0f);
		}
		/// <summary>
		/// There is no length check here, so a null array or one shorter than four throws, while
		/// Unity logs an error and returns.
		/// </summary>
		public void GetWorldCorners(Vector3[] corners)
		{
			GetLocalCorners(corners);
			for (int i = 0; i < 4; i++)
				corners[i] = TransformPoint(corners[i]);
		}
	}
}
