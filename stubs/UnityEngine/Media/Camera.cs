// Stand-in for UnityEngine's Camera and Light (engine not available here): settings that read back, and perspective
// projection math from the transform, fieldOfView and the screen size.
using System;

namespace UnityEngine
{
	public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

	public class Camera : Behaviour
	{
		public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public RenderTexture targetTexture { get; set; }
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;

		// The first enabled camera tagged MainCamera; else the first enabled camera.
		public static Camera main
		{
			get
			{
				Camera first = null;
				foreach (Camera c in FindObjectsOfType<Camera>())
				{
					if (!c.isActiveAndEnabled) continue;
					if (c.CompareTag("MainCamera")) return c;
					if (first == null) first = c;
				}
				return first;
			}
		}

		float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

		Vector3 ViewDirection(float vx, float vy)
		{
			float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			return new Vector3((2f * vx - 1f) * t * aspect, (2f * vy - 1f) * t, 1f);
		}

		public Ray ScreenPointToRay(Vector3 pos)
		{
			float w = Math.Max(1, Screen.width), h = Math.Max(1, Screen.height);
			Vector3 dir = transform.rotation * ViewDirection(pos.x / w, pos.y / h);
			return new Ray(transform.position + dir * nearClipPlane, dir);
		}

		// z is the distance in front of the camera.
		public Vector3 ViewportToWorldPoint(Vector3 v) => transform.position + transform.rotation * (ViewDirection(v.x, v.y) * v.z);

		// z of the result is the distance in front of the camera (negative behind it).
		public Vector3 WorldToScreenPoint(Vector3 world)
		{
			Vector3 p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
			float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			float z = Math.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
			float vx = p.x / (z * t * aspect) * 0.5f + 0.5f, vy = p.y / (z * t) * 0.5f + 0.5f;
			return new Vector3(vx * Screen.width, vy * Screen.height, p.z);
		}

		// Nothing is drawn: the target texture is cleared to the background colour.
		public void Render()
		{
			RenderTexture rt = targetTexture;
			if (rt == null) return;
			Color32 bg = backgroundColor;
			for (int i = 0; i < rt.pixels.Length; i++) rt.pixels[i] = bg;
		}
	}

	public enum LightType { Spot = 0, Directional = 1, Point = 2 }

	public class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
		public float bounceIntensity { get; set; } = 1f;
		public float spotAngle { get; set; } = 30f;
	}
}
