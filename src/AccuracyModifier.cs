/*
 * Raises or lowers a combatant's accuracy by a percentage, converting Value to a signed fraction
 * and picking the card's description text.
 */
using Newtonsoft.Json;
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
public class AccuracyModifier : CardEffectLevelUpBase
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
				// Value 15 gives 0.15 when increasing, -0.15 otherwise.
				return Value * -0.01f;
			}
			return Value * 0.01f;
		}
	}

	public override string GetEffectDescription(Targeting targeting, bool active)
	{
		if (InfoOverride != string.Empty)
		{
			Charge component = GetComponent<Charge>();
			if (component != null)
			{
				// The override text is used only when a Charge component is present.
				return InfoOverride.Localise();
			}
		}
		// Enemy-targeted decreases without a Charge component read as a chance to miss.
		if (targeting.TargetFaction == Targeting.ETargetFaction.Enemy && Mode == EMode.Descrease && GetComponent<Charge>() == null)
		{
			return "CARD_EFFECT_CHANCE_TO_MISS".Localise();
		}
		return base.GetEffectDescription(targeting, active);
	}

	public override string GetLevelValueDescription(int evoLevel, int level)
	{
		return $"{LevelUpData.ComputeLevelValue(level)}%";
	}

	public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
	{
		return $"{Value}%";
	}
}
