// Stand-in for UnityEngine's AudioSource, AudioClip, AudioListener and UnityEngine.Audio.AudioMixerGroup (engine not
// available here): nothing is heard; a source counts as playing for its clip's length (forever when looping).
using UnityEngine.Audio;

namespace UnityEngine
{
	public class AudioClip : Object
	{
		public float length = 0f;
	}

	public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

	public class AudioListener : Behaviour
	{
		public static float volume { get; set; } = 1f;
	}

	public class AudioSource : Behaviour
	{
		bool playing;
		float playStart;

		public AudioClip clip { get; set; }
		public AudioMixerGroup outputAudioMixerGroup { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public float spatialBlend { get; set; }
		public float maxDistance { get; set; } = 500f;
		public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

		public bool isPlaying
		{
			get
			{
				if (!playing) return false;
				if (loop) return true;
				float len = clip != null ? clip.length : 0f;
				return (Time.unscaledTime - playStart) * System.Math.Abs(pitch) < len;
			}
		}

		public void Play() { playing = clip != null; playStart = Time.unscaledTime; }
		public void Stop() { playing = false; }

		// A temporary object carries the sound and is destroyed when the clip has played.
		public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
		{
			if (clip == null) return;
			var go = new GameObject("One shot audio");
			go.transform.position = position;
			var src = go.AddComponent<AudioSource>();
			src.clip = clip;
			src.spatialBlend = 1f;
			src.Play();
			Destroy(go, clip.length);
		}
	}
}

namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object { }
}
