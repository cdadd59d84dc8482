/*
 * Lengthens damage-over-time effects already on the target combatant: each active DealDamageBase
 * that has a NotchCharge and whose status type pairs with this effect's Extend_ type has its
 * charge extended. Match holds the pairing for Burn, Poison, Bleed, Shock and Chill.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;
using System.Collections.Generic;

[AdvancedInspector(InspectDefaultItems = true)]
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Extend Status Effect")]
public class ExtendStatusEffect : CardEffectLevelUpBase
{   
	public override string GetLevelValueDescription(int evoLevel, int level)
	{
		// The description shows the plain level value; the evo level is ignored.
		return LevelUpData.ComputeLevelValue(level).ToString();
	}

	public override void OnApply(GameObject target)
	{
		base.OnApply(target);

		Combatant combatant = target.GetComponent<Combatant>();
		if (combatant)
		{
			System.Collections.Generic.List<DealDamageBase> list = combatant.GetActiveEffectsOfType<DealDamageBase>(false);
			
			foreach (DealDamageBase dot in list)
			{
				NotchCharge nc = dot.GetComponent<NotchCharge>();
				if (nc && this.Match(dot))
				{
					// The extension is a fixed 1.0; the level value shown in the description does
					// not enter here.
					nc.Extend(1.0f);
				}
			}
		}
	}

	private bool Match(DealDamageBase dot)
	{
		if (dot.StatusEffectType == Card.ECardEffect.Burn && this.StatusEffectType == Card.ECardEffect.Extend_Burn)
			return true;

		if (dot.StatusEffectType == Card.ECardEffect.Poison && this.StatusEffectType == Card.ECardEffect.Extend_Poison)
			return true;

		if (dot.StatusEffectType == Card.ECardEffect.Bleed && this.StatusEffectType == Card.ECardEffect.Extend_Bleed)
			return true;
		
		if (dot.StatusEffectType == Card.ECardEffect.Shock && this.StatusEffectType == Card.ECardEffect.Extend_Shock)
			return true;

		if (dot.StatusEffectType == Card.ECardEffect.Chill && this.StatusEffectType == Card.ECardEffect.Extend_Chill)
			return true;

		// Any other pairing, including an Extend_ type for a different status, leaves the effect
		// unextended.
		return false;
	}
}
