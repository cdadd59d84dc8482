/*
 * Raises or lowers a combatant's agility; Value is a percentage turned into a signed fraction, and
 * both level texts show the level-computed percentage.
 */
using Newtonsoft.Json;
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
public class AgilityModifier : CardEffectLevelUpBase
{
	public enum EMode
	{
		Increase,
		Descrease
	}

	[JsonProperty("mode")]
	public EMode Mode;

	public float DirectedValue
	{
		get
		{
			if (Mode != EMode.Increase)
			{
				// Value 20 in Descrease mode gives -0.2.
				return Value * -0.01f;
			}
			return Value * 0.01f;
		}
	}

	public override string GetLevelValueDescription(int evoLevel, int level)
	{
		return $"{LevelUpData.ComputeLevelValue(level)}%";
	}

	public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
	{
		return $"{LevelUpData.ComputeLevelValue(level)}%";
	}
}
