/*
 * Rescales and rotates child particle systems to follow a set of influencer transforms, in edit
 * mode as well as in play. Awake snapshots each system's authored size, speed, gravity, renderer
 * stretch values and start rotation. Each LateUpdate, and each AddInfluencer, combines the active
 * influencers into one scale and one angle. When either differs from the last applied value, every
 * snapshot is reapplied times the new factor, so repeated changes never compound.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class ParticleSystemScale : MonoBehaviour
{
    /// <summary>
    /// Holds one system's original values, so scaling is always computed from them and not from the
    /// current, already scaled settings.
    /// </summary>
    class ParticleScaleData
    {
        float startSize;
        float startSpeed;
        float gravityModifier;
        float lengthScale;
        float velocityScale;
        float maxParticleSize;
        float startRotation;

        ParticleSystem PS;
        ParticleSystemRenderer PSR;

        /// <summary>
        /// Buffer for live particles, created only when the system carries
        /// ParticleSystemScaleContinuous; without it, a new scale reaches only newly emitted
        /// particles.
        /// </summary>
        ParticleSystem.Particle[] Particles;

        public ParticleScaleData(ParticleSystem ps)
        {
            PS = ps;

            PSR = ps.GetComponent<ParticleSystemRenderer>();
            if (ps.GetComponent<ParticleSystemScaleContinuous>() != null)
            {
                if (Particles == null || Particles.Length < PS.maxParticles )
                {
                    // Sized to maxParticles so GetParticles can return every live particle.
                    Particles = new ParticleSystem.Particle[PS.maxParticles ];
                }
            }

            if (PSR)
            {
                lengthScale = PSR.lengthScale;
                velocityScale = PSR.velocityScale;
                maxParticleSize = PSR.maxParticleSize;
            }

            startSize = ps.startSize;
            startSpeed = ps.startSpeed;
            gravityModifier = ps.gravityModifier;
            startRotation = ps.startRotation;
        }

        public void Apply(float scale_factor)
        {
            PS.startSize = startSize * scale_factor;
            PS.startSpeed = startSpeed * scale_factor;
            PS.gravityModifier = gravityModifier * scale_factor;

            if (PSR)
            {
                PSR.lengthScale = lengthScale * scale_factor;
                PSR.velocityScale = velocityScale * scale_factor;
                PSR.maxParticleSize = maxParticleSize * scale_factor;
            }

            // Every live particle gets the same scaled base start size, replacing any size it had.
            if(Particles != null && Particles.Length > 0)
            {
                int part_count = PS.GetParticles(Particles);
                for(int p = 0; p < part_count; p++)
                {
                    Particles[p].startSize = startSize * scale_factor;
                }
                PS.SetParticles(Particles, part_count);
            }
        }

        public void ApplyRotation(float angle)
        {
            // The angle arrives in degrees and is added to the authored start rotation in radians.
            PS.startRotation = startRotation + (Mathf.Deg2Rad * angle);
        }
    }

    List<ParticleScaleData> Data;
    Vector3 PreviousScale;
    float PreviousAngle;
    public bool TwoDee { get; set; }

    List<Transform> ScaleInfluencers;

	// Use this for initialization
	void Awake ()
    {
        Data = new List<ParticleScaleData>();
        ParticleSystem[] PSList = GetComponentsInChildren<ParticleSystem>();
        foreach(ParticleSystem ps in PSList)
        {
            ParticleScaleData data = new ParticleScaleData(ps);
            Data.Add(data);
        }

        ScaleInfluencers = new List<Transform>();
        // Starting from one means no scale is applied until the combined influencer scale differs
        // from identity.
        PreviousScale = Vector3.one;
        PreviousAngle = 0f;
	}

    public void AddInfluencer(Transform t)
    {
        ScaleInfluencers.Add(t);
        UpdateParticleScales();
    }
	
	// Update is called once per frame
	void LateUpdate ()
    {
        UpdateParticleScales();
    }

    void UpdateParticleScales()
    {
        // update rotation
        float angle = 0;
        Vector3 scale = Vector3.one;

        // Missing or inactive influencers are skipped; the rest multiply componentwise, and their
        // z rotations are summed with a negative sign.
        foreach (Transform t in ScaleInfluencers)
        {
            if (t && t.gameObject.activeSelf)
            {
                scale = Vector3.Scale(scale, t.localScale);
                angle -= t.localRotation.eulerAngles.z;
            }
        }

        // update scale
        if (scale != PreviousScale)
        {
            PreviousScale = scale;
            if (Data != null)
            {
                foreach (ParticleScaleData data in Data)
                {
                    // Example: influencer scales (2,2,1) and (1,1,1) combine to (2,2,1), giving a
                    // factor of 2 when TwoDee is set and (2+2+1)/3 ≈ 1.67 otherwise.
                    float scale_factor = 1f;
                    if (TwoDee)
                        scale_factor = (scale.x + scale.y) / 2f;
                    else
                        scale_factor = (scale.x + scale.y + scale.z) / 3f;
                    data.Apply(scale_factor);
                }
            }
        }

        // Example: one influencer at z 30 degrees yields -30, so each system's start rotation
        // drops by about 0.52 radians from its authored value.
        if (angle != PreviousAngle)
        {
            PreviousAngle = angle;
            if (Data != null)
            {
                foreach (ParticleScaleData data in Data)
                {
                    data.ApplyRotation(angle);
                }
            }
        }
    }
}
