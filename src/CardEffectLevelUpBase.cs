/*
 * Adds an integer value that scales with level to a card effect. OnValidate makes sure the level
 * data objects exist, ComputeLevelValues stores the value for a level in Value, and
 * GetLevelValueDescription computes it again for display.
 */
using Newtonsoft.Json;
using UnityEngine;

public abstract class CardEffectLevelUpBase : CardEffectBase, ICardLevelUp
{
	[JsonProperty("levelUpData")]
	public LevelUpDataWithBaseIntValue LevelUpData;

	[HideInInspector]
	public int Value;

	public override void OnValidate()
	{
		base.OnValidate();
		// Creates default data so later ComputeLevelValue calls do not find it null.
		if (LevelUpData == null)
		{
			LevelUpData = new LevelUpDataWithBaseIntValue();
		}
		if (LevelUpData != null && LevelUpData.levelUpData == null)
		{
			LevelUpData.levelUpData = new LevelUpData();
		}
	}

	/// <summary>
	/// evoLevel is unused here; only level feeds the computation.
	/// </summary>
	public virtual void ComputeLevelValues(int evoLevel, int level)
	{
		Value = LevelUpData.ComputeLevelValue(level);
	}

	public LevelUpData GetData()
	{
		return LevelUpData.levelUpData;
	}

	public virtual string GetLevelValueDescription(int evoLevel, int level)
	{
		return LevelUpData.ComputeLevelValue(level).ToString();
	}
}
