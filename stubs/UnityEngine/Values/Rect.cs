// Stand-in for UnityEngine's Rect and Bounds (engine not available here): 2D rectangles and 3D axis-aligned boxes.
using System;

namespace UnityEngine
{
	public struct Rect : IEquatable<Rect>
	{
		float m_x, m_y, m_w, m_h;

		public Rect(float x, float y, float width, float height) { m_x = x; m_y = y; m_w = width; m_h = height; }

		public float x { get => m_x; set => m_x = value; }
		public float y { get => m_y; set => m_y = value; }
		public float width { get => m_w; set => m_w = value; }
		public float height { get => m_h; set => m_h = value; }
		public float xMin { get => Math.Min(m_x, m_x + m_w); set { float mx = xMax; m_x = value; m_w = mx - m_x; } }
		public float yMin { get => Math.Min(m_y, m_y + m_h); set { float my = yMax; m_y = value; m_h = my - m_y; } }
		public float xMax { get => Math.Max(m_x, m_x + m_w); set => m_w = value - m_x; }
		public float yMax { get => Math.Max(m_y, m_y + m_h); set => m_h = value - m_y; }


		/// <summary>
		/// Unity's Rect also defines == and != over the four fields; this stub defines neither.
		/// </summary>
		public bool Equals(Rect o) => m_x == o.m_x && m_y == o.m_y && m_w == o.m_w && m_h == o.m_h;
		public override bool Equals(object o) => o is Rect r && Equals(r);
		public override int GetHashCode() => HashCode.Combine(m_x, m_y, m_w, m_h);
		public override string ToString() => $"(x:{m_x:F2}, y:{m_y:F2}, width:{m_w:F2}, height:{m_h:F2})";
	}

	public struct Bounds
	{
		/// <summary>
		/// center and extents are public fields in this stub, while Unity exposes them as
		/// properties. Unity's Bounds also has == and !=, which this stub lacks.
		/// </summary>
		public Vector3 center;
		public Vector3 extents;

		public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

		public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
		public Vector3 min => center - extents;
		public Vector3 max => center + extents;

		public bool Contains(Vector3 p)
		{
			Vector3 lo = min, hi = max;
			return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
		}

		public Vector3 ClosestPoint(Vector3 p)
		{
			Vector3 lo = min, hi = max;
			return new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
		}

		// Slab test: the distance along the ray to where it enters the box (0 when it starts inside).
		public bool IntersectRay(Ray ray, out float distance)
		{
			float near = 0f, far = float.PositiveInfinity;
			Vector3 lows = min, highs = max, origin = ray.origin, direction = ray.direction;
			float[] os = { origin.x, origin.y, origin.z }, ds = { direction.x, direction.y, direction.z };
			float[] los = { lows.x, lows.y, lows.z }, his = { highs.x, highs.y, highs.z };
			for (int i = 0; i < 3; i++)
			{
				float o = os[i], dir = ds[i], lo = los[i], hi = his[i];
				if (System.Math.Abs(dir) < 1e-8f)
				{
					if (o < lo || o > hi) { distance = 0f; return false; }
					continue;
				}
				float t1 = (lo - o) / dir, t2 = (hi - o) / dir;
				near = System.Math.Max(near, System.Math.Min(t1, t2));
				far = System.Math.Min(far, System.Math.Max(t1, t2));
			}
			distance = near;
			return near <= far;
		}

		public override string ToString() => $"Center: {center}, Extents: {extents}";
	}
}
