// Stand-in for UnityEngine's LayerMask, Ray, RaycastHit and SystemLanguage (engine not available here).
using System.Collections.Generic;

namespace UnityEngine
{
	public struct LayerMask
	{
		static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

		// Built-in layers keep Unity's numbers; the project's own layer names get the next free user layer (8-31).
		public static int NameToLayer(string layerName)
		{
			if (string.IsNullOrEmpty(layerName)) return -1;
			int i = names.IndexOf(layerName);
			if (i >= 0) return i;
			if (names.Count >= 32) return -1;
			names.Add(layerName);
			return names.Count - 1;
		}
	}

	public struct Ray
	{
		public Vector3 origin;
		Vector3 m_direction;

		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_direction = direction.normalized; }

		public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
	}

	public struct RaycastHit
	{
		public Collider collider { get; set; }
		public Vector3 point { get; set; }
	}

	public enum SystemLanguage { English, PortugueseBrazilian, ChineseTraditional, Unknown }
}
