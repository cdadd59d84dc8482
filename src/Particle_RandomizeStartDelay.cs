/*
 * Restarts this object's particle system whenever it has died, each time with a start delay drawn
 * uniformly between MinDelay and MaxDelay.
 */
using UnityEngine;

public class Particle_RandomizeStartDelay : MonoBehaviour
{
    public float MinDelay;
    public float MaxDelay;

    ParticleSystem PS;

	// Use this for initialization
	void Start ()
    {
        PS = gameObject.GetComponent<ParticleSystem>();
	}

    void Update()
    {
        if(PS && !PS.IsAlive())
        {
            // Example: MinDelay 1, MaxDelay 3 and a random value of 0.25 give a 1.5 second delay.
            PS.startDelay = Mathf.Lerp(MinDelay, MaxDelay, UnityEngine.Random.value);
            PS.Play();
        }
    }
}
