/*
 * Plays music tracks made of sections that chain through transitions, plus a separately controlled
 * ambient source. OnLevelLoading preloads the audio of every section reachable from each track's
 * initial section. PlayMusic picks a track by MusicType. Update asks that track for its next
 * section each time the music source stops, until the track returns no clip.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Plays one music track (MusicType indexes Tracks) section by section, plus the ambient loop; owns
/// the UI and FX groups.
/// </summary>
public class MusicManager : Singleton<MusicManager>
{
	/// <summary>
	/// The music to play: a screen's loop, the move into battle or a sting.
	/// </summary>
	public enum MusicType
	{
		Map,
		Battle,
		Crafting,
		TransitionToBattle,
		WinSting,
		LoseSting,
	}

	/// <summary>
	/// Indexed by the integer value of MusicType, so the list order must follow the enum; a type
	/// with no entry plays nothing.
	/// </summary>
	public List<MusicTrack> Tracks = new List<MusicTrack>();
	public AudioSource musicSource;
	public AudioSource ambientSource;
	public AudioMixerGroup UIGroup;
	public AudioMixerGroup FXGroup;

	private MusicTrack currentTrack;
	private MusicType currentType;

	public IEnumerator OnLevelLoading(List<string> levels)
	{
		foreach (MusicTrack track in Tracks)
		{
			if (track == null)
				continue;
			List<MusicSection> sections = new List<MusicSection>();
			// Sections link to each other through their transitions, so they are gathered first
			// and each one is loaded only once.
			CollectSections(track.InitialSection, sections);
			foreach (MusicSection section in sections)
			{
				foreach (MusicSection.MusicSectionVariation variation in section.Variations)
				{
					if (variation.audioData != null && !variation.audioData.IsNull && !variation.audioData.IsLoaded)
						yield return StartCoroutine(variation.audioData.Load(this));
				}
			}
		}
	}

	static void CollectSections(MusicSection section, List<MusicSection> sections)
	{
		// The Contains check stops the recursion when sections loop back to each other.
		if (section == null || sections.Contains(section))
			return;
		sections.Add(section);
		foreach (MusicSection.MusicSectionData transition in section.Transitions)
			CollectSections(transition.Section, sections);
	}

	public void PlayMusic(MusicType type)
	{
		// Asking for the music that is already playing keeps it going instead of restarting it.
		if (IsPlaying(type))
			return;
		if (currentTrack != null)
			currentTrack.Stop();
		currentType = type;
		currentTrack = (int)type < Tracks.Count ? Tracks[(int)type] : null;
		PlayNextSection();
	}

	public bool IsPlaying(MusicType type)
	{
		return currentTrack != null && currentType == type && musicSource.isPlaying;
	}

	public void SetMusicVolume(float volume)
	{
		musicSource.volume = volume;
	}

	public void SetAmbientVolume(float volume)
	{
		ambientSource.volume = volume;
	}

	void PlayNextSection()
	{
		musicSource.Stop();
		AudioClip clip = currentTrack != null ? currentTrack.GetNextSection() : null;
		// A null clip means the track has ended or no track exists for the type; clearing
		// currentTrack stops Update from polling.
		if (clip == null)
		{
			currentTrack = null;
			return;
		}
		musicSource.clip = clip;
		musicSource.Play();
	}

	void Update()
	{
		if (currentTrack != null && !musicSource.isPlaying)
			PlayNextSection();
	}
}
