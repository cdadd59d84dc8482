/// <summary>
/// Holds weighted audio variations and weighted transitions to other sections. ChooseNewVariation
/// picks one variation at random by weight, and GetAudioClip then returns that variation's clip, so
/// ChooseNewVariation has to run first.
/// </summary>
public class MusicSection : UnityEngine.MonoBehaviour
{
	public System.Collections.Generic.List<MusicSection.MusicSectionVariation> Variations;

	public System.Collections.Generic.List<MusicSection.MusicSectionData> Transitions;

	/// <summary>
	/// Null until ChooseNewVariation runs; while it is null, GetAudioClip logs an error and returns
	/// null.
	/// </summary>
	private MusicSection.MusicSectionVariation CurrentVariation;

	[System.Serializable]
	public class MusicSectionData
	{
		public float Probability;

		public MusicSection Section;
	}

	public enum EIntensity
	{
		Low,
		Mid,
		High
	}

	[System.Serializable]
	public class MusicSectionVariation
	{
		public float Probability;

		public MusicSection.EIntensity Intensity;

		public OnDemandAudioClip audioData;
	}

	public UnityEngine.AudioClip GetAudioClip()
	{
		if (this.CurrentVariation != null)
		{
			return this.CurrentVariation.audioData.GetReference();
		}
		UnityEngine.Debug.LogError("No Current Variation being played.");
		return null;
	}

	public void ChooseNewVariation()
	{
		float totalProbability = 0f;
		for (int i = 0; i < this.Variations.Count; i++)
		{
			totalProbability += this.Variations[i].Probability;
		}
		// Weighted pick: with weights 1 and 3, the total is 4, and a Random.value of 0.5 gives 2.
		// Subtracting 1 leaves 1, then subtracting 3 leaves -2, so the second variation wins.
		float remaining = totalProbability * UnityEngine.Random.value;
		// Kept if the remainder never drops to zero, since float rounding can leave a tiny
		// positive value.
		MusicSection.MusicSectionVariation currentVariation = this.Variations[0];
		for (int j = 0; j < this.Variations.Count; j++)
		{
			remaining -= this.Variations[j].Probability;
			if (remaining <= 0f)
			{
				currentVariation = this.Variations[j];
				break;
			}
		}
		this.CurrentVariation = currentVariation;
	}
}
