/*
 * Destroys an effect object once its particle systems and lights have finished. Awake gathers the
 * child systems and lights, can zero the lights for a fade-in, and derives a lifetime from the
 * longest duration plus delay and the longest particle lifetime. Each LateUpdate counts that
 * lifetime down for non-looping effects and ramps light intensities. When nothing is left alive it
 * destroys the object, unless DontActuallyDestroy is set. Play restarts the countdown, while Stop
 * and ShutDown stop emission and shorten the countdown to the fade-out window; ShutDown also fades
 * the lights.
 */
using UnityEngine;
using AdvancedInspector;

public class ParticleSystemAutoDestroy : MonoBehaviour
{
    /// <summary>
    /// When set, LateUpdate keeps the object even after everything has died.
    /// </summary>
    public bool DontActuallyDestroy { get; set; }

    ParticleSystem[] Particles;
    Light[] Lights;
    /// <summary>
    /// Intensities that the fade-in stops at; allocated only when LightFadeInSpeed is positive.
    /// </summary>
    float[] LightTargetIntensity;

    public float LightFadeInSpeed;
    public float LightFadeOutSpeed;
    public float ShutdownSpeedUp;
    bool FadingOutLights;
    bool FadingInLights;
    float FadeSpeed;
    public bool ShutdownInstantly;

	/// <summary>
	/// Frames since the first LateUpdate; a dark light is only destroyed once this exceeds ten, so
	/// lights that start dim are kept early on.
	/// </summary>
	int AliveFrames;

    float PlayTime;
    float FadeOutTime;
    bool IsLooping;
    float TimeToLive;

	void Awake()
    {
        Particles = GetComponentsInChildren<ParticleSystem>();
        Lights = GetComponentsInChildren<Light>();
        FadingOutLights = false;

        if(LightFadeInSpeed > 0f)
        {
            // Lights start at zero and climb back to their authored intensity in LateUpdate.
            LightTargetIntensity = new float[Lights.Length];
            for(int i = 0; i < Lights.Length; i++)
            {
                LightTargetIntensity[i] = Lights[i].intensity;
                Lights[i].intensity = 0f;
            }

            FadingInLights = true;
        }

        PlayTime = 0f;
        FadeOutTime = 0f;
        TimeToLive = 0f;
        IsLooping = false;

        for(int i = 0; i < Particles.Length; i++)
        {
            // PlayTime is the latest moment any system stops emitting, and FadeOutTime is the
            // longest a particle can live after that.
            PlayTime = Mathf.Max(Particles[i].duration + Particles[i].startDelay, PlayTime);
            FadeOutTime = Mathf.Max(Particles[i].startLifetime, FadeOutTime);

            if (Particles[i].loop)
                IsLooping = true;
        }

        // Example: duration 2, delay 0.5 and lifetime 1.5 give 2.5 + 1.5 + 0.2 = 4.2 seconds
        // before a non-looping effect is destroyed.
        TimeToLive = PlayTime + FadeOutTime + 0.2f;
    }

	void LateUpdate()
    {
		bool stillAlive = false;

		for (int i = 0; i < Particles.Length; i++)
        {
			// While lights fade out, surviving systems play faster each frame, by ShutdownSpeedUp
			// per second, so the remaining particles clear sooner.
			if (Particles[i] != null && Particles[i].IsAlive(false))
            {
				// note: we have to partake in the required worst-case scenario of queries in IsAlive to be sure the particle system is fully dead before killing it
                if (FadingOutLights)
                    Particles[i].playbackSpeed += Time.deltaTime * ShutdownSpeedUp;

				stillAlive = true;
			}
		}

        if (!IsLooping)
        {
            TimeToLive -= Time.deltaTime;
            // For non-looping effects the countdown replaces the IsAlive result, so particles
            // still showing when it runs out do not keep the object.
            stillAlive = TimeToLive > 0f;
        }

        for(int i = 0; i < Lights.Length; i++)
        {
            if (Lights[i] != null)
            {
                if (FadingOutLights)
                    Lights[i].intensity -= FadeSpeed * Time.deltaTime;
                else if (FadingInLights)
                    Lights[i].intensity += LightFadeInSpeed * Time.deltaTime;

                // A light with range and intensity above 0.01 keeps the object alive; otherwise,
                // after the first ten frames, only its Light component is destroyed.
                if (Lights[i].range > 0.01 && Lights[i].intensity > 0.01)
                    stillAlive = true;
                else if (AliveFrames > 10)
                    Destroy(Lights[i]);
            }
        }

        if (FadingInLights)
        {
            bool fullyFadedIn = true;
            for (int i = 0; i < Lights.Length; i++)
            {
                if (Lights[i] != null)
                {
                    // Clamps each light at its recorded target so the fade-in never overshoots it.
                    if (Lights[i].intensity >= LightTargetIntensity[i])
                        Lights[i].intensity = LightTargetIntensity[i];
                    else
                        fullyFadedIn = false;
                }
            }

            if (fullyFadedIn)
                FadingInLights = true;
        }

        if(!stillAlive && !DontActuallyDestroy)
        {
            Destroy(gameObject);
        }

		AliveFrames++;
	}

    public bool isStopped
    {
        get
        {
            for(int i = 0; i < Particles.Length; i++)
            {
                ParticleSystem p = Particles[i];
                if (p != null && !p.isStopped)
                    return false;
            }

            return true;
        }
    }

    public void Play()
    {
        // do these all in one pass to keep them as synchronized as possible.
        for(int i = 0; i < Particles.Length; i++)
        {
            ParticleSystem p = Particles[i];
            p.Play();
            p.playbackSpeed = 1f;
            if (p.loop)
                IsLooping = true;
        }

        // Looping systems set IsLooping above, which turns off the countdown until a shutdown
        // clears it.
        TimeToLive = PlayTime + FadeOutTime + 0.2f;
        FadingOutLights = false;
    }

    public void Stop()
    {
        ShutDownParticles();
    }

    public void FadeOutLights(float speed)
    {
        FadeSpeed = speed;
        FadingOutLights = true;
    }

    public void ShutDownParticles()
    {
        // do these all in one pass to keep them as synchronized as possible.
        for (int i = 0; i < Particles.Length; i++)
        {
            ParticleSystem p = Particles[i];
            p.Stop();
        }

        // Only the fade-out window remains once emission stops, and clearing IsLooping lets the
        // countdown end even a looping effect.
        TimeToLive = FadeOutTime + 0.2f;
        IsLooping = false;
    }

    [Inspect]
    public void ShutDown()
    {
        // An inactive object gets no LateUpdate and could never finish fading, so it is destroyed
        // at once, as it is when ShutdownInstantly is set.
        if (ShutdownInstantly || !gameObject.activeSelf)
        {
            Destroy(gameObject);
        }
        else
        {
            // shutdown the current play
            ShutDownParticles();

            // Lights fade at LightFadeOutSpeed per second, or at 15 per second when that is not
            // positive.
            if (LightFadeOutSpeed > 0f)
                FadeOutLights(LightFadeOutSpeed);
            else
                FadeOutLights(15f);
        }
    }
}
