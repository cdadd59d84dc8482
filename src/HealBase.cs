/*
 * Shared text side of heal effects: the effect name, the value shown in effect info, a secondary
 * value taken from a Charge component, and a localised description key chosen by targeting mode
 * and by whether the heal is a regen or a flurry heal. Cases with no key fall back to the
 * HealthModifier texts.
 */
using System;
using UnityEngine;

public abstract class HealBase : HealthModifier
{
	public override string GetEffectName()
	{
		return "HEAL";
	}

	public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
	{
		int val = 0;

        // A percentage heal linked to a base heal shows the base heal's buffed value scaled by its
        // own level percentage, e.g. base 200 at 25 percent shows 50; every other heal shows its
        // plain or buffed value.
        HealBasePercentage hbp = this as HealBasePercentage;
        if (hbp && hbp.BaseHeal)
        {
            // Mathf.Round sends halves to the even integer, so 12.5 shows as 12.
            val = (int)Mathf.Round((float)hbp.BaseHeal.GetBuffedValue(evoLevel, level) * (float)hbp.levelUpData.ComputeLevelValueWithoutEvo(level) * 0.01f);
        }
        else
        {
            val = ignore_buffs ? this.GetValue(evoLevel, level) : this.GetBuffedValue(evoLevel, level);
        }

		return val.ToString();
	}

    public override string GetEffectInfoSecondaryValue(int evoLevel, int level)
    {
        // Without a Charge the secondary value is empty; with one it is the end value truncated to
        // an integer.
        Charge charge = GetComponent<Charge>();

        if(charge)
        {
            return ((int)charge.EndValue).ToString();
        }

        return string.Empty;
    }

    public override string GetEffectDescription(Targeting targeting, bool active )
    {
		CombatantTargeting ct = targeting as CombatantTargeting;

		if (ct)
		{
            
            NotchCharge nc = GetComponent<NotchCharge>();
            // A regen key is only given while the effect is inactive; an active regen drops
            // through to the base description.
            if (nc != null && StatusEffectType == Card.ECardEffect.Regen)
            {
                if(!active)
                    switch (ct.TargetMode)
                    {
                        case Targeting.ETargetMode.Self:
                            return "EFFECT_REGEN_SELF".Localise();
                        case Targeting.ETargetMode.Single:
                            return "EFFECT_REGEN_SINGLE".Localise();
                        case Targeting.ETargetMode.Multi:
                            return "EFFECT_REGEN_MULTI".Localise();
                        case Targeting.ETargetMode.Splash:
                            return "EFFECT_REGEN_SPLASH".Localise();
                    }
            }
            else
            {
			    FlurryCharge fc = GetComponent<FlurryCharge>();
                if (fc != null)
                {
                    int endValue = Mathf.RoundToInt(fc.EndValue);
			        switch (ct.TargetMode)
			        {
				        case Targeting.ETargetMode.Self:
				        return "EFFECT_FLURRY_HEAL_SELF".Localise();
				        case Targeting.ETargetMode.Single:
					        return  "EFFECT_FLURRY_HEAL_SINGLE".Localise();
				        case Targeting.ETargetMode.Multi:
					        return "EFFECT_FLURRY_HEAL_MULTI".Localise();
				        case Targeting.ETargetMode.Splash:
					        return "EFFECT_FLURRY_HEAL_SPLASH".Localise();
			        }
                }
                else
                {
			        switch (ct.TargetMode)
			        {
				        case Targeting.ETargetMode.Self:
				        return "EFFECT_HEAL_SELF".Localise();
				        case Targeting.ETargetMode.Single:
					        return "EFFECT_HEAL_SINGLE".Localise();
				        case Targeting.ETargetMode.Multi:
					        return "EFFECT_HEAL_MULTI".Localise();
				        case Targeting.ETargetMode.Splash:
					        return "EFFECT_HEAL_SPLASH".Localise();
			        }
                }
            }
		}

        // Reached for non-combatant targeting and for any target mode without a case above.
        return base.GetEffectDescription(targeting, active);
    }
}
