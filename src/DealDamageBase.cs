using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;
using Newtonsoft.Json;

public abstract class DealDamageBase : HealthModifier
{
    [ReadOnly]
    public Card.ECardAttackType AttackType;

    [JsonProperty]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public Card.ECardDamageType damageType;

    public override bool CanPerk()
    {
        return base.CanPerk() || damageType != Card.ECardDamageType.Normal;
    }

	/// <summary>
	/// Element-based status termination applies only to instant damage. Charged damage terminates
	/// nothing extra.
	/// </summary>
	public override List<CardManager.StatusEffectTerminateData.Item> GetEffectsToTerminate()
	{
		var effects_to_terminate = base.GetEffectsToTerminate();
		Charge chargeComponent = GetComponent<Charge>();
		if (chargeComponent == null)
		{
			effects_to_terminate.AddRange(SingletonConfig<CardManager>.Instance.GetStatusEffectsToTerminate(Element));
		}
		return effects_to_terminate;
	}

    public override bool UpdateModifiers(List<string> parent_modifiers)
    {
        List<string> modifiers = new List<string>();
        modifiers.AddRange(parent_modifiers);
        modifiers.Add(Element.ToString().ToUpper());
        modifiers.Add(AttackType.ToString().ToUpper());
        if (StatusEffectType != Card.ECardEffect.None)
        {
            modifiers.Add(StatusEffectType.ToString().ToUpper());
        }

        /* Countered damage is not absorbed by shields, it goes through the block to do it's damage */
        if (StatusEffectType == Card.ECardEffect.Counter)
        {
            // Removal happens after the parent modifiers are merged, so a parent SHIELD tag is
            // also stripped.
            modifiers.Remove("SHIELD");
        }

        /* Sylvan The Will O' is a good counter and pwns people, however you really shouldn't
         * have for it to complete but still take damage, should of used Sylvan Reborn...
         * So if something gets damaged, remove defense modifiers */
        modifiers.Remove("DEFENSE");

        /* Add the actual damage type last, so, eg, Pierce types that are set up to pierce
         * a block do not match the status effects which may be set up to pierce blocks */
        if (damageType != Card.ECardDamageType.Normal)
        {
            modifiers.Add(damageType.ToString().ToUpper());
        }

        CombatantTargeting ct = GetComponent<CombatantTargeting>();
        if (ct != null && !modifiers.Contains(ct.TargetMode.ToString().ToUpper()))
        {
            modifiers.Add(ct.TargetMode.ToString().ToUpper());
        }

        // The list is deduplicated and sorted so SequenceEqual detects real changes regardless of
        // order.
        modifiers = modifiers.Distinct().ToList();
        (modifiers).Sort();
        if (!ModifierTypes.SequenceEqual(modifiers))
        {
            ModifierTypes = modifiers;
            return true;
        }

        return false;
    }

    public override string GetEffectName()
    {
        /* Physical damage */
        if (StatusEffectType == Card.ECardEffect.Counter)
        {
            return "COUNTER_DAMAGE";
        }
        return "DAMAGE";
    }

    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        int val = 0;

        // Percentage-of-base damage shows the base effect's buffed value scaled by Percentage.
        // Example: base 20 at 50% shows -10 as "-10".
        DealBaseDamagePercentage pct = this as DealBaseDamagePercentage;
        if (pct && pct.BaseDamage)
        {
            val = -(int)Mathf.Round(pct.BaseDamage.GetBuffedValue(evoLevel, level) * pct.Percentage * 0.01f);
        }
        else
        { 
            if (pct)
            {
                // percentage of caster hp / or target hp
                if (pct.PercentageOf == EPercentageType.CasterMaxHp || pct.PercentageOf == EPercentageType.TargetMaxHP)
                {
                    // Max-HP percentages have no fixed number, so the level description is shown
                    // instead.
                    return pct.GetLevelValueDescription(evoLevel, level);
                }
            }
            // GetValue is negative for damage, so it is negated to a positive number for display.
            val = ignore_buffs ? -GetValue(evoLevel, level) : -GetBuffedValue(evoLevel, level);
        }
        return val.ToString();
    }

	public override string GetEffectInfoSecondaryValue(int evoLevel, int level)
	{
        Charge chargeComponent = GetComponent<Charge>();
		if (chargeComponent)
		{
			return ((int)chargeComponent.EndValue).ToString();
		}
		return string.Empty;
	}

	public override string GetEffectDescription(Targeting targeting, bool active)
    {
        Charge chargeComponent = GetComponent<Charge>();
        // StringBuilder is shared, so it is cleared before building a key.
        StringBuilder.Remove(0, StringBuilder.Length);
        // Targeting - we should only need Combatant-type - Card-types tend to use
        // CardAttackDown etc. However area-targeting should also be updated if needed.
        CombatantTargeting ct = targeting as CombatantTargeting;
        if (ct)
        {
            FlurryCharge flurry = chargeComponent as FlurryCharge;
            if (chargeComponent == null || flurry != null)
            {
                // DAMAGE_TYPE - Damage - eg, EFFECT_DEAL_FIRE_DAMAGE, EFFECT_DEAL_DAMAGE
                if (StatusEffectType == Card.ECardEffect.None || StatusEffectType == Card.ECardEffect.Splash ||
                    StatusEffectType == Card.ECardEffect.Recoil || StatusEffectType == Card.ECardEffect.Counter ||
                    StatusEffectType == Card.ECardEffect.ShieldPierce || StatusEffectType == Card.ECardEffect.ShieldBreak)
                {
                    if (InfoOverride == string.Empty)
                    {
                        StringBuilder.Append("EFFECT_DEAL_");
                        // Splash keys leave out the attack type, e.g. EFFECT_DEAL_DAMAGE_SPLASH.
                        if (ct.TargetMode != Targeting.ETargetMode.Splash && AttackType != Card.ECardAttackType.None)
                        {
                            StringBuilder.Append(AttackType.ToString().ToUpper());
                            StringBuilder.Append("_");
                        }

                        StringBuilder.Append("DAMAGE_");
                        StringBuilder.Append(ct.TargetMode.ToString().ToUpper());

                        //special case for flurry charges
                        if (flurry)
                        {
                            StringBuilder.Append("_FLURRY");
                        }

                        //special case for when multiple counters have been performed on a particular Card
                        if (StatusEffectType == Card.ECardEffect.Counter)
                        {
                            string attackTypeTag = string.Empty;
                            if (Sequencer)
                            {
                                // The counter's attack-type tag comes from the response whose
                                // TriggeredEffect is this effect. The sequencer is searched first,
                                // then the card's children as a fallback.
                                foreach (CardSequenceElement cardSequenceElement in Sequencer.Sequencer)
                                {
                                    foreach (Targeting t in cardSequenceElement.TargetEffects)
                                    {
                                        if (t != null)
                                        {
                                            CombatantAttackResponse car = t.GetComponent<CombatantAttackResponse>();
                                            if (car && car.TriggeredEffect == this)
                                            {
                                                attackTypeTag = car.GetAttackTypeTag();
                                                break;
                                            }
                                        }
                                    }

                                    if (attackTypeTag != string.Empty)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (attackTypeTag != string.Empty)
                            {
                                StringBuilder.Append(attackTypeTag);
                            }
                            else
                            {
                                /* NOTE: - only attempt to find attack response if it's on the top-level
                                 * This should be fine for all cards which are currently using counters. When used
                                 * on player Archetype cards, e.g. green 1st abi, then this will need to be re-factored
                                 * to pick up also on equipped and skill cards.
                                 */
                                Card card = Card;
                                if ( (card == null) && transform.parent)
                                {
                                    card = transform.parent.GetComponent<Card>();
                                }
                                if (card)
                                {
                                    CombatantAttackResponse[] car = card.GetComponentsInChildren<CombatantAttackResponse>(true);
                                    for (int i = 0; i < car.Length; ++i)
                                    {
                                        if (car[i].TriggeredEffect == this)
                                        {
                                            StringBuilder.Append(car[i].GetAttackTypeTag());
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        StringBuilder.Append(InfoOverride);
                    }
                    return StringBuilder.ToString().Localise();
                }
                else if (StatusEffectType == Card.ECardEffect.Leech)
                {
                    if (InfoOverride == string.Empty)
                    {
                        StringBuilder.Append("EFFECT_LEECH_INFO");
                    }
						else
						{
							StringBuilder.Append(InfoOverride);
						}
                    return StringBuilder.ToString().Localise();
                }
            }
            else if (chargeComponent is NotchCharge && StatusEffectType == Card.ECardEffect.Sap)
            {
                // Active sap text falls through to the base description.
                if (!active)
                {
                    StringBuilder.Append("EFFECT_SAP_");
                    StringBuilder.Append(ct.TargetMode.ToString().ToUpper());
                    return StringBuilder.ToString().Localise();
                }
            }
        }

        return base.GetEffectDescription(targeting, active);
    }
}
