/*
 * Multiplies the start size of every particle system under this object by Scale, once at Start.
 */
using UnityEngine;

public class ParticleModifier : MonoBehaviour
{
    public float Scale = 1f;

    // Use this for initialization
    void Start ()
    {
        RefreshValues();
    }

    /// <summary>
    /// Multiplies rather than sets, so calls compound: with Scale 2, a start size of 0.5 becomes 1,
    /// then 2 on a second call.
    /// </summary>
    public virtual void RefreshValues()
    {
        ParticleSystem[] list = GetComponentsInChildren<ParticleSystem>();
        foreach(ParticleSystem p in list)
        {
            p.startSize *= Scale;
        }
    }
}
