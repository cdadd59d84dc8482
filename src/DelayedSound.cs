using UnityEngine;

/// <summary>
/// Plays a sound after a specificed time.
/// </summary>
public class DelayedSound : MonoBehaviour
{
    [SerializeField] AudioClip clip;
    [SerializeField] float delay;

    float currTime;
	// Use this for initialization
	void Awake ()
    {
        currTime = 0;
	}
	
	// Update is called once per frame
	void Update ()
    {
        // Counting starts at Awake, so delay is measured from spawn.
        currTime += Time.deltaTime;
        if (clip != null && currTime >= delay)
        {
            Performer.PlaySound(clip, transform.position); 
            // Cleared so the sound plays only once.
            clip = null;
        }
	}
}
