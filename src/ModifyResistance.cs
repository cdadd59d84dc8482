/*
 * Resistance effect against one category of status effects. Each instance matches effects by its
 * ResistanceType, either through CardManager category checks or, for StatusEffect, by comparing
 * the exact status type. GetResistanceTo sums the signed Values of all matching instances in a
 * list. Descriptions choose a localisation key from the category and from whether the effect is
 * active, then append a {0} placeholder for the value.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Modify Resistance")]
[AdvancedInspector(InspectDefaultItems = true)]
public class ModifyResistance : CardEffectLevelUpBase
{
    public enum EMode
    {
        Increase,
        Decrease
    }

    [JsonProperty("mode")]
    public EMode Mode;

    [JsonProperty("resistanceType")]
    public EStatusEffectCategory ResistanceType;

    /// <summary>
    /// Consulted, and shown in the inspector, only when ResistanceType is StatusEffect.
    /// </summary>
    [JsonProperty("statusEffect")]
    [Inspect("IsStatusEffect")]
    public Card.ECardEffect StatusEffectResistance;

    private bool IsStatusEffect()
    {
        return ResistanceType == EStatusEffectCategory.StatusEffect;
    }

    public override string GetLevelValueDescription(int evoLevel, int level)
    {
        return string.Format("{0}%", LevelUpData.ComputeLevelValue(level).ToString());
    }

    /// <summary>
    /// Increase adds and Decrease subtracts each match's Value, so +30 and -10 matching the same
    /// effect give 20. An empty list or no matches gives 0.
    /// </summary>
    public static int GetResistanceTo(List<ModifyResistance> resistances, CardEffectBase effect)
    {
        int directed_value = 0;
        for (int i = 0; i < resistances.Count; i++)
        {
            if (resistances[i].Match(effect))
            {
                if (resistances[i].Mode == EMode.Increase)
                {
                    directed_value += resistances[i].Value;
                }
                else
                {
                    directed_value -= resistances[i].Value;
                }
            }
        }
        return directed_value;
    }

    private bool Match(CardEffectBase effect)
    {
        // DoT, DeBuff and Weakening are decided by the CardManager singleton, and All matches any
        // effect. Any other category value falls through to false.
        switch (ResistanceType)
        {
            case EStatusEffectCategory.StatusEffect:
                {
                    if (StatusEffectResistance == effect.StatusEffectType)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            case EStatusEffectCategory.DoT:
                {
                    if (SingletonConfig<CardManager>.Instance.IsDoT(effect))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            case EStatusEffectCategory.DeBuff:
                {
                    if (SingletonConfig<CardManager>.Instance.IsDeBuff(effect))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            case EStatusEffectCategory.Weakening:
                {
                    if (SingletonConfig<CardManager>.Instance.IsWeakening(effect))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            case EStatusEffectCategory.All:
                {
                    return true;
                }
        }
        return false;
    }
    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
    }

    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        // A negative Value is shown raw without %; otherwise the level value for the given level
        // is shown with %.
        string percentage = Value >= 0 ? string.Format("{0}%", LevelUpData.ComputeLevelValue(level).ToString()) : Value.ToString();
        return percentage;
    }

    public override string GetEffectDescription(Targeting targeting, bool active)
    {
        string result = string.Empty;

        switch (ResistanceType)
        {
            case EStatusEffectCategory.StatusEffect:
                {
                    if (active)
                    {
                        // A status-effect resistance localises an inner key made of EFFECT_ and
                        // the upper-cased status name, then inserts it into the active or info
                        // template.
                        result = string.Format("EFFECT_RESIST_ACTIVE".Localise(), string.Format("EFFECT_{0}", StatusEffectResistance.ToString().ToUpper()).Localise());
                    }
                    else
                    {
                        result = string.Format("EFFECT_RESIST_INFO".Localise(), string.Format("EFFECT_{0}", StatusEffectResistance.ToString().ToUpper()).Localise());
                    }
                    break;
                }
            default:
                {
                    if (active)
                    {
                        // Other categories form keys such as EFFECT_RESIST_DOT_ACTIVE from the
                        // upper-cased category name.
                        result = ("EFFECT_RESIST_" + ResistanceType.ToString().ToUpper() + "_ACTIVE").Localise();
                    }
                    else
                    {
                        result = ("EFFECT_RESIST_" + ResistanceType.ToString().ToUpper() + "_INFO").Localise();
                    }
                    break;
                }
        }

        // Both switch branches assign a result, so the base description is reached only if
        // localisation returns an empty string. The appended {0} is not filled here.
        if (result != string.Empty)
        {
            return result + " {0}";
        }

        return base.GetEffectDescription(targeting, active);
    }
}
