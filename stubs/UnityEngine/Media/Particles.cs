// Stand-in for UnityEngine's ParticleSystem, Particle and ParticleSystemRenderer (engine not available here).
// No particles are simulated; play state follows Time.time, duration, delay, lifetime, loop and playbackSpeed.
using System;

namespace UnityEngine
{
	public class ParticleSystem : Component
	{
		/// <summary>
		/// Unity's Particle carries position, velocity, colour, lifetime and more, but this one
		/// holds only startSize.
		/// </summary>
		public struct Particle
		{
			public float startSize { get; set; }
		}

		bool emitting, cleared, awoken, played;
		float playStart, emitEnd;
		Particle[] stored = new Particle[0];

		public float duration { get; set; } = 5f;
		public bool loop { get; set; } = true;
		public bool playOnAwake { get; set; } = true;
		public float startDelay { get; set; }
		public float startLifetime { get; set; } = 5f;
		public float startSpeed { get; set; } = 5f;
		public float startSize { get; set; } = 1f;
		public float startRotation { get; set; }
		public float gravityModifier { get; set; }
		public int maxParticles { get; set; } = 1000;
		public float playbackSpeed { get; set; } = 1f;

		// A system set to play on awake counts as started the first time it is looked at.
		void Wake()
		{
			if (awoken) return;
			awoken = true;
			if (playOnAwake && !emitting) Play();
		}

		float EmitEndTime => loop ? float.PositiveInfinity : playStart + (startDelay + duration) / Math.Max(0.0001f, playbackSpeed);

		public bool isPlaying { get { Wake(); return emitting && Time.time < EmitEndTime; } }
		public bool isStopped => !IsAlive();

		public void Play() => Play(true);
		public void Play(bool withChildren)
		{
			awoken = true;
			if (!emitting || Time.time >= EmitEndTime) { emitting = played = true; cleared = false; playStart = Time.time; }
			if (withChildren) foreach (ParticleSystem c in Children()) if (c != this) c.Play(false);
		}

		public void Stop() => Stop(true);
		public void Stop(bool withChildren)
		{
			awoken = true;
			if (emitting) { emitEnd = Math.Min(Time.time, EmitEndTime); emitting = false; }
			if (withChildren) foreach (ParticleSystem c in Children()) if (c != this) c.Stop(false);
		}

		public void Clear() => Clear(true);
		public void Clear(bool withChildren)
		{
			cleared = true;
			stored = new Particle[0];
			if (withChildren) foreach (ParticleSystem c in Children()) if (c != this) c.Clear(false);
		}

		ParticleSystem[] Children() => gameObject != null ? GetComponentsInChildren<ParticleSystem>(true) : new ParticleSystem[0];

		public bool IsAlive() => IsAlive(true);
		public bool IsAlive(bool withChildren)
		{
			Wake();
			if (withChildren)
				foreach (ParticleSystem c in Children())
					if (c != this && c.IsAlive(false)) return true;
			if (emitting && !loop && Time.time >= EmitEndTime) { emitEnd = EmitEndTime; emitting = false; }
			if (emitting) return true;
			return played && !cleared && Time.time < emitEnd + startLifetime / Math.Max(0.0001f, playbackSpeed);
		}

		/// <summary>
		/// This returns only what SetParticles last stored, because nothing is ever emitted. In
		/// Unity it returns the system's live particles.
		/// </summary>
		public int GetParticles(Particle[] particles)
		{
			int n = Math.Min(particles.Length, stored.Length);
			Array.Copy(stored, particles, n);
			return n;
		}
		public void SetParticles(Particle[] particles, int size)
		{
			stored = new Particle[Math.Max(0, Math.Min(size, particles.Length))];
			Array.Copy(particles, stored, stored.Length);
		}
	}

	public class ParticleSystemRenderer : Renderer
	{
		public float lengthScale { get; set; } = 2f;
		public float velocityScale { get; set; }
		public float maxParticleSize { get; set; } = 0.5f;
	}
}
