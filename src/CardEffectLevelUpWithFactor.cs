/*
 * Turns level data into either an absolute integer Value or a percentage multiplier Factor,
 * depending on UseAbsoluteValue.
 */
using Newtonsoft.Json;
using UnityEngine;

public abstract class CardEffectLevelUpWithFactor : CardEffectLevelUpBase
{
	[JsonProperty("useAbsoluteValue")]
	public bool UseAbsoluteValue;

	[HideInInspector]
	public float Factor;

	public override void ComputeLevelValues(int evoLevel, int level)
	{
		if (UseAbsoluteValue)
		{
			// In absolute mode only Value is updated, and Factor keeps its last value.
			base.ComputeLevelValues(evoLevel, level);
			return;
		}
		// The percentage becomes a multiplier: 25 gives 1.25, and -150 gives -0.5, which is
		// clamped to 0.
		Factor = 1f + LevelUpData.ComputeFloatLevelValue(level) * 0.01f;
		if (Factor < 0f)
		{
			Factor = 0f;
		}
	}

	public override string GetLevelValueDescription(int evoLevel, int level)
	{
		if (UseAbsoluteValue)
		{
			return $"{LevelUpData.ComputeLevelValue(level)}";
		}
		return $"{LevelUpData.ComputeFloatLevelValue(level)}%";
	}
}
