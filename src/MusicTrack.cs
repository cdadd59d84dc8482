/// <summary>
/// Plays a chain of sections as a weighted random walk. The first GetNextSection call starts at
/// InitialSection, each later call follows a transition chosen by weight, and every section entered
/// picks a fresh variation. A section with no transitions ends the walk and returns null, so the
/// next call restarts at InitialSection, as it does after Stop.
/// </summary>
public class MusicTrack : UnityEngine.MonoBehaviour
{
	public MusicSection InitialSection;

	public float FadeOutTime;

	private MusicSection CurrentSection;

	public void Stop()
	{
		this.CurrentSection = null;
	}

	public UnityEngine.AudioClip GetNextSection()
	{
		if (this.CurrentSection != null)
		{
			if (this.CurrentSection.Transitions.Count > 0)
			{
				float totalProbability = 0f;
				for (int i = 0; i < this.CurrentSection.Transitions.Count; i++)
				{
					totalProbability += this.CurrentSection.Transitions[i].Probability;
				}
				// Same weighted pick as MusicSection.ChooseNewVariation: the transition whose
				// running total of weights first reaches the random point is chosen.
				float remaining = totalProbability * UnityEngine.Random.value;
				MusicSection.MusicSectionData chosenTransition = this.CurrentSection.Transitions[0];
				for (int j = 0; j < this.CurrentSection.Transitions.Count; j++)
				{
					remaining -= this.CurrentSection.Transitions[j].Probability;
					if (remaining <= 0f)
					{
						chosenTransition = this.CurrentSection.Transitions[j];
						break;
					}
				}
				this.CurrentSection = chosenTransition.Section;
				this.CurrentSection.ChooseNewVariation();
				return this.CurrentSection.GetAudioClip();
			}
			// End of the chain; clearing the section here makes the next call start over at
			// InitialSection.
			this.CurrentSection = null;
			return null;
		}
		else
		{
			this.CurrentSection = this.InitialSection;
			this.CurrentSection.ChooseNewVariation();
			return this.CurrentSection.GetAudioClip();
		}
	}

	public UnityEngine.AudioClip GetAudioClip()
	{
		if (this.CurrentSection != null)
		{
			return this.CurrentSection.GetAudioClip();
		}
		UnityEngine.Debug.LogError("No Current Section being played.");
		return null;
	}
}
