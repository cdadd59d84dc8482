// Stand-in for UnityEngine's AnimationCurve and Keyframe (engine not available here): keys evaluated by linear interpolation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct Keyframe
	{
		public float time;
		public float value;

		public Keyframe(float time, float value) { this.time = time; this.value = value; }
	}

	[Serializable]
	public class AnimationCurve
	{
		readonly List<Keyframe> m_keys = new List<Keyframe>();

		public AnimationCurve() { }
		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

		public Keyframe[] keys
		{
			get => m_keys.ToArray();
			set { m_keys.Clear(); if (value != null) m_keys.AddRange(value); m_keys.Sort((a, b) => a.time.CompareTo(b.time)); }
		}

		public int length => m_keys.Count;
		public Keyframe this[int index] => m_keys[index];

		// Before the first key and after the last the curve holds the end values; no keys gives 0.
		public float Evaluate(float time)
		{
			if (m_keys.Count == 0) return 0f;
			if (time <= m_keys[0].time) return m_keys[0].value;
			for (int i = 1; i < m_keys.Count; i++)
			{
				Keyframe a = m_keys[i - 1], b = m_keys[i];
				if (time <= b.time)
				{
					float span = b.time - a.time;
					return span <= 0f ? b.value : a.value + (b.value - a.value) * ((time - a.time) / span);
				}
			}
			return m_keys[m_keys.Count - 1].value;
		}
	}
}
