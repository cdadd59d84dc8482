// Stand-in for UnityEngine's Animator and its controller, state, clip and event types (engine not available here).
// No state machine runs: parameters read back, Play/CrossFade (or a trigger named after a state) set the layer's
// state, and normalizedTime advances with Time.time, speed and the state's clip length (1 second without a clip).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

	[Serializable]
	public class AnimatorControllerParameter
	{
		public string name = "";
		public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
	}

	public class Avatar : Object { }

	public class AnimationClip : Object
	{
		public float length = 1f;
	}

	// The controller's data: layer names, parameters, and states as "Layer.State" paths (the first of a layer is its
	// default); a state plays the clip of the same name, if one is listed.
	public class RuntimeAnimatorController : Object
	{
		public List<string> layers = new List<string> { "Base Layer" };
		public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
		public List<string> states = new List<string>();
		public List<AnimationClip> clips = new List<AnimationClip>();
	}

	public class AnimatorOverrideController : RuntimeAnimatorController
	{
		public RuntimeAnimatorController runtimeAnimatorController;
	}

	public struct AnimatorStateInfo
	{
		public int fullPathHash { get; internal set; }
		public int shortNameHash { get; internal set; }
		public int nameHash => fullPathHash;
		public float normalizedTime { get; internal set; }
		public float length { get; internal set; }
	}

	public struct AnimatorClipInfo
	{
		public AnimationClip clip { get; internal set; }
		public float weight { get; internal set; }
	}

	public class AnimationEvent
	{
		public string functionName = "";
		public string stringParameter = "";
		public Object objectReferenceParameter;
		public AnimatorClipInfo animatorClipInfo { get; set; }
	}

	public class Animator : Behaviour
	{
		sealed class StateRun
		{
			public string path;
			public AnimationClip clip;
			public float normalized, lastTime;
		}

		sealed class Layer
		{
			public StateRun current, next;
			public float transitionEnd;
			public float weight;
		}

		RuntimeAnimatorController controller;
		Dictionary<int, object> values = new Dictionary<int, object>();
		object valuesOwner;
		Layer[] layerRuns;
		object layersOwner;

		public Avatar avatar { get; set; }
		public float speed { get; set; } = 1f;

		public RuntimeAnimatorController runtimeAnimatorController
		{
			get => controller;
			set { controller = value; layerRuns = null; }
		}

		// Unity hashes names with CRC32.
		public static int StringToHash(string name) => (int)Crc.Of(name ?? "");

		// An override controller takes layers, parameters and states from its base, and its clips before the base's.
		RuntimeAnimatorController Data => controller is AnimatorOverrideController o && o.runtimeAnimatorController != null ? o.runtimeAnimatorController : controller;

		public int layerCount => Data != null ? Data.layers.Count : 0;
		public string GetLayerName(int layer) => Data != null && layer >= 0 && layer < Data.layers.Count ? Data.layers[layer] : "";
		public AnimatorControllerParameter[] parameters => Data != null ? Data.parameters.ToArray() : new AnimatorControllerParameter[0];

		public bool HasState(int layer, int stateID)
		{
			string prefix = GetLayerName(layer) + ".";
			if (Data == null) return false;
			foreach (string s in Data.states)
				if (s.StartsWith(prefix, StringComparison.Ordinal) && (StringToHash(s) == stateID || StringToHash(s.Substring(prefix.Length)) == stateID))
					return true;
			return false;
		}

		Dictionary<int, object> Values()
		{
			if (!ReferenceEquals(valuesOwner, this)) { values = new Dictionary<int, object>(values); valuesOwner = this; }
			return values;
		}

		/// <summary>
		/// Here, values are stored under any hash, whether or not the controller declares that
		/// parameter. A Get after a Set on an undeclared name reads back the set value, and any
		/// other unknown id reads as default without a warning. Unity warns that the parameter does
		/// not exist and ignores the write.
		/// </summary>
		T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;

		public void SetFloat(string name, float value) => Values()[StringToHash(name)] = value;
		public void SetFloat(int id, float value) => Values()[id] = value;
		public float GetFloat(string name) => Get<float>(StringToHash(name));
		public float GetFloat(int id) => Get<float>(id);
		public void SetBool(string name, bool value) => Values()[StringToHash(name)] = value;
		public void SetTrigger(string name) => SetTrigger(StringToHash(name));
		public void SetTrigger(int id)
		{
			Values()[id] = true;
			// A trigger named after a state of the controller moves that state's layer into it and is used up, as
			// the usual Any State transition on that trigger would.
			foreach (string s in Data != null ? Data.states : new List<string>())
				if (StringToHash(s.Substring(s.IndexOf('.') + 1)) == id && Data.layers.IndexOf(s.Substring(0, Math.Max(0, s.IndexOf('.')))) is int layer && layer >= 0)
				{
					Begin(layer, s, 0f);
					Values()[id] = false;
					return;
				}
		}
		public void ResetTrigger(string name) => Values()[StringToHash(name)] = false;

		Layer[] Layers()
		{
			int n = Math.Max(1, layerCount);
			if (layerRuns == null || !ReferenceEquals(layersOwner, this) || layerRuns.Length != n)
			{
				var old = ReferenceEquals(layersOwner, this) ? null : layerRuns;
				layerRuns = new Layer[n];
				for (int i = 0; i < n; i++)
				{
					layerRuns[i] = new Layer { weight = i == 0 ? 1f : 0f };
					if (old != null && i < old.Length)
					{
						layerRuns[i].weight = old[i].weight;
						layerRuns[i].current = Copy(old[i].current);
						layerRuns[i].next = Copy(old[i].next);
						layerRuns[i].transitionEnd = old[i].transitionEnd;
					}
					else
						layerRuns[i].current = NewRun(DefaultState(i));
				}
				layersOwner = this;
			}
			return layerRuns;
		}

		static StateRun Copy(StateRun r) => r == null ? null : new StateRun { path = r.path, clip = r.clip, normalized = r.normalized, lastTime = r.lastTime };

		string DefaultState(int layer)
		{
			string prefix = GetLayerName(layer) + ".";
			if (Data != null)
				foreach (string s in Data.states)
					if (s.StartsWith(prefix, StringComparison.Ordinal)) return s;
			return null;
		}

		StateRun NewRun(string path)
		{
			if (path == null) return null;
			AnimationClip clip = null;
			string shortName = path.Substring(path.IndexOf('.') + 1);
			foreach (var src in new[] { controller, Data })
				if (clip == null && src != null)
					foreach (AnimationClip c in src.clips)
						if (c != null && c.name == shortName) { clip = c; break; }
			return new StateRun { path = path, clip = clip, lastTime = Time.time };
		}

		void Advance(StateRun r)
		{
			if (r == null) return;
			float now = Time.time;
			float len = r.clip != null && r.clip.length > 0f ? r.clip.length : 1f;
			if (enabled) r.normalized += (now - r.lastTime) * speed / len;
			r.lastTime = now;
		}

		Layer Run(int layer)
		{
			Layer[] all = Layers();
			Layer l = all[Math.Max(0, Math.Min(all.Length - 1, layer))];
			Advance(l.current);
			Advance(l.next);
			if (l.next != null && Time.time >= l.transitionEnd) { l.current = l.next; l.next = null; }
			return l;
		}

		// "Layer.State" names their layer; a bare name uses the given layer, or with -1 the layer that has the state.
		string Resolve(string stateName, ref int layer)
		{
			int dot = stateName.IndexOf('.');
			if (dot > 0)
				for (int i = 0; i < layerCount; i++)
					if (stateName.StartsWith(GetLayerName(i) + ".", StringComparison.Ordinal)) { layer = i; return stateName; }
			if (layer < 0)
			{
				layer = 0;
				for (int i = 0; i < layerCount; i++)
					if (HasState(i, StringToHash(stateName))) { layer = i; break; }
			}
			string layerName = layerCount > 0 ? GetLayerName(layer) : "Base Layer";
			return layerName + "." + stateName;
		}

		void Begin(int layer, string path, float fade)
		{
			Layer l = Run(layer);
			StateRun r = NewRun(path);
			if (fade > 0f && l.current != null)
			{
				float len = r.clip != null && r.clip.length > 0f ? r.clip.length : 1f;
				l.next = r;
				l.transitionEnd = Time.time + fade * len / Math.Max(0.0001f, speed);
			}
			else { l.current = r; l.next = null; }
		}

		public void Play(string stateName) => Play(stateName, -1);
		/// <summary>
		/// A name that is not a state of the controller still becomes the layer's current state
		/// here. Unity logs that the state could not be found and keeps the current state.
		/// </summary>
		public void Play(string stateName, int layer) { string p = Resolve(stateName, ref layer); Begin(layer, p, 0f); }
		public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) { string p = Resolve(stateName, ref layer); Begin(layer, p, normalizedTransitionDuration); }

		public bool IsInTransition(int layer) => Run(layer).next != null;

		static AnimatorStateInfo Info(StateRun r)
		{
			if (r == null) return default;
			string shortName = r.path.Substring(r.path.IndexOf('.') + 1);
			return new AnimatorStateInfo
			{
				fullPathHash = StringToHash(r.path), shortNameHash = StringToHash(shortName),
				normalizedTime = r.normalized, length = r.clip != null ? r.clip.length : 1f
			};
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => Info(Run(layer).current);
		public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => Info(Run(layer).next);

		static AnimatorClipInfo[] Clips(StateRun r, float weight) =>
			r == null || r.clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = r.clip, weight = weight } };

		/// <summary>
		/// Both clip queries here report a weight of 1, even during a cross-fade. Unity reports the
		/// blend weights of the transition.
		/// </summary>
		public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) => Clips(Run(layer).current, 1f);
		public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layer) => Clips(Run(layer).next, 1f);

		public void SetLayerWeight(int layer, float weight) => Layers()[Math.Max(0, Math.Min(Layers().Length - 1, layer))].weight = weight;
	}
}
