/*
 * Builds the UI description lines for a performer by walking its CardEffectBase components and
 * turning each into text that compares the values at prev_level and new_level. For each effect it
 * may add a localised faction line, then the effect's description filled with its value, then an
 * optional duration line from a Charge on the same object. Subclasses add their own lines to
 * condition and then call this method, which itself only adds to description.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

/// <summary>
/// Encapsulates common behaviour for performers that apply any number
/// of effects.
///
/// Features the ability to override the condition description.
/// </summary>
public abstract class ArchetypeAbilityApplyEffectBase : ArchetypeAbilityPerformer
{
    /// <summary>
    /// Localisation key that subclasses use in place of their generated condition text whenever it
    /// differs from string.Empty.
    /// </summary>
    public string ConditionInfoOverride;

    public override void GetDescription(ref List<string> description, ref List<string> condition, int prev_level, int new_level)
    {
        // The parameterless Unity overload skips components on inactive child GameObjects, so
        // disabled effects produce no text.
        CardEffectBase[] effects = GetComponentsInChildren<CardEffectBase>();
        for (int i = 0; i < effects.Length; ++i)
        {
            // Applies to which faction.
            Targeting targeting = effects[i].GetComponent<Targeting>();
            // A faction line is added only when the effect has no InfoOverride and its mode is
            // neither Self nor Single.
            if (targeting != null && effects[i].InfoOverride == string.Empty)
            {
                if (targeting.TargetMode != Targeting.ETargetMode.Self && targeting.TargetMode != Targeting.ETargetMode.Single)
                {
                    // The key joins the upper-cased mode and faction, so a mode M aimed at the
                    // Ally faction looks up "M_ALLY".
                    description.Add((targeting.TargetMode.ToString().ToUpper() + "_" + targeting.TargetFaction.ToString().ToUpper()).Localise());
                }
            }

            string upgradeValues = string.Empty;
            string desc = string.Empty;

            desc = effects[i].GetEffectDescription(targeting, false);
            upgradeValues = string.Empty;

            // Effects implementing ICardLevelUp report their values through
            // GetLevelValueDescription, and all others through GetEffectInfoValue; both receive -1
            // as the first argument.
            var cardLevelUp = effects[i] as ICardLevelUp;
            if(cardLevelUp != null)
            {
                string prevUpgradeValue = cardLevelUp.GetLevelValueDescription(-1, prev_level);
                string newUpgradeValue = cardLevelUp.GetLevelValueDescription(-1, new_level);
                // Differing values are joined by the sprite tag, so 10 then 15 gives "10
                // <sprite=6> 15"; equal values collapse to just the new value.
                upgradeValues = prevUpgradeValue != newUpgradeValue ? string.Format("{0} <sprite=6> {1}", prevUpgradeValue, newUpgradeValue) : newUpgradeValue;
            }
            else
            {
                string prevUpgradeValue = effects[i].GetEffectInfoValue(-1, prev_level, false);
                string newUpgradeValue = effects[i].GetEffectInfoValue(-1, new_level, false);
                upgradeValues = prevUpgradeValue != newUpgradeValue ? string.Format("{0} <sprite=6> {1}", prevUpgradeValue, newUpgradeValue) : newUpgradeValue;
            }

            string prevDurationValue = string.Empty;
            string newDurationValue = string.Empty;
            // Without a Charge both duration strings stay empty, so durationValue is empty and no
            // duration line is added.
            Charge charge = effects[i].GetComponent<Charge>();
            if (charge)
            {
                prevDurationValue = charge.GetLevelValueDescription(-1, prev_level);
                newDurationValue = charge.GetLevelValueDescription(-1, new_level);
            }
            string durationValue = prevDurationValue != newDurationValue ? string.Format("{0} <sprite=6> {1}", prevDurationValue, newDurationValue) : newDurationValue;

            // An empty description suppresses both the effect line and its duration line, although
            // a faction line may already have been added above.
            if (desc != string.Empty)
            {
                // desc is a format string whose {0} receives the value text built above.
                description.Add(string.Format(desc, upgradeValues));

                if(durationValue != string.Empty)
                {
                    description.Add(durationValue);
                }
            }
        }
    }

}
