/*
 * Plays the game's interface sound effects. A caller passes an ESound value, PlaySound looks up
 * the matching clip, and PlayClip spawns a short-lived child GameObject with an AudioSource. That
 * source is routed through the MusicManager's UI mixer group and destroyed once the clip has
 * finished.
 */
using AdvancedInspector;
using UnityEngine;
using UnityEngine.Audio;

public class SoundManager : Singleton<SoundManager>
{
	public enum ESound
    {
        NONE       = 0,
        BUTTON_GENERIC,
        BUTTON_CONFIRM,
        BUTTON_CONVERT_GEMS,
        CARDS_APPEAR,
        TRAIT_READY,
        TRAIT_ACTIVATED,
        CARD_GRAB,
        CARD_DROP,
        PERK_ACTIVATED,
        ATTACK_MISSED,
        PACK_OPENED,
        SPEECH_BUBBLE,
        CARD_FLIP,
        MAP_TRANSITION,
        LAST,
    }

	[Collection(typeof(ESound))]
    public AudioClip[] Sounds;
	
	void Start ()
    {
    }
	
	void Update ()
    {
    }

    /// <summary>
    /// The enum value is used directly as the array index, so Sounds must hold at least that many
    /// slots. For example, CARD_GRAB is 7, so it reads Sounds[7]. Empty slots play nothing.
    /// </summary>
    public void PlaySound(ESound sound)
    {
        if (sound == ESound.NONE)
            return;

        AudioClip ac = Sounds[(int)sound];
        if (ac != null)
        {
            PlayClip(ac);
        }
    }

    /// <summary>
    /// This is static but still needs both the SoundManager and MusicManager singletons to exist.
    /// It returns the new source, or null when no clip is given.
    /// </summary>
    public static AudioSource PlayClip(AudioClip sound)
    {
        if (sound == null)
        {
            return null;
        }

        GameObject new_go = new GameObject("SFX: " + sound.name);
        new_go.transform.position = Vector3.zero;
        // Parenting the temporary objects under the manager keeps every playing effect grouped in
        // one place in the hierarchy.
        new_go.transform.SetParent(Singleton<SoundManager>.Instance.transform);
        AudioSource src = new_go.AddComponent<AudioSource>();
        src.clip = sound;
        src.outputAudioMixerGroup = Singleton<MusicManager>.Instance.UIGroup;
        src.Play();
        // The extra 0.2 seconds of lifetime keeps the clip's tail from being cut off. For example,
        // a 1.5 s clip is destroyed after 1.7 s.
        Destroy(new_go, sound.length + 0.2f);
        return src;
    }
}
