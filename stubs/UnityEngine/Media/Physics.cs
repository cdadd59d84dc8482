// Stand-in for UnityEngine's colliders, Rigidbody and Physics (engine not available here): shapes that read back and
// axis-aligned bounds from the transform; a raycast hits the nearest enabled collider of an active object whose bounds
// the ray crosses.
namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled { get; set; } = true;

		protected virtual Vector3 LocalCenter => Vector3.zero;
		protected virtual Vector3 LocalSize => Vector3.zero;

		// Rotation is ignored: the box is the shape scaled by the object's world scale, around its world centre.
		public Bounds bounds
		{
			get
			{
				Vector3 s = transform.lossyScale;
				Vector3 c = transform.position + Vector3.Scale(LocalCenter, s);
				Vector3 z = Vector3.Scale(LocalSize, s);
				return new Bounds(c, new Vector3(System.Math.Abs(z.x), System.Math.Abs(z.y), System.Math.Abs(z.z)));
			}
		}

		public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		protected override Vector3 LocalCenter => center;
		protected override Vector3 LocalSize => size;
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		protected override Vector3 LocalCenter => center;
		protected override Vector3 LocalSize => new Vector3(radius * 2f, System.Math.Max(height, radius * 2f), radius * 2f);
	}

	public class Rigidbody : Component
	{
		// No physics scene runs, so no body is ever asleep.
		public void WakeUp() { }
	}

	public static class Physics
	{
		public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity, -1);
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance, -1);
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			hitInfo = default;
			float nearest = maxDistance;
			foreach (Collider c in Object.FindObjectsOfType<Collider>())
			{
				if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.bounds.IntersectRay(ray, out float d) && d <= nearest)
				{
					nearest = d;
					hitInfo = new RaycastHit { collider = c, point = ray.origin + ray.direction * d };
				}
			}
			return hitInfo.collider != null;
		}
	}
}
