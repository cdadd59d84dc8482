/*
 * Card effect that lengthens or shortens charging effects. On apply it picks the caster or the
 * target combatant and walks that combatant's active effects. For each charge whose effect passes
 * the tag filter, it adds Value to the charge's end value. ModifierTypes is that filter;
 * UpdateModifiers rebuilds it from passed buff types plus the configured BuffTypes and reports
 * whether it changed. Descriptions are built as localisation keys from the mode and the buff tags.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;
using AdvancedInspector;
using System.Linq;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Modify Charge Duration")]
[AdvancedInspector(InspectDefaultItems = true)]
public class ModifyChargeDuration : CardEffectLevelUpBase
{
    /// <summary>
    /// Chooses whose charges OnApply edits: Caster uses Owner, and Target uses the target's
    /// Combatant component.
    /// </summary>
    public enum EMode
    {
        Caster,
        Target
    }
    

    [JsonProperty("mode")]
    public EMode Mode = EMode.Caster;

    public List<BuffType> BuffTypes;

    /// <summary>
    /// Upper-case tags filtering which effects are touched. When the list is empty,
    /// Match(CardEffectBase) accepts every effect; UpdateModifiers fills it.
    /// </summary>
    [JsonProperty("modifierTypes")]
    [ReadOnly]
    public List<string> ModifierTypes;

    public override string GetLevelValueDescription(int evoLevel, int level)
    {
        return string.Format("NOTCHES_DURATION".Localise(), LevelUpData.ComputeLevelValue(level).ToString());
    }

    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        return string.Format("NOTCHES_DURATION".Localise(), LevelUpData.ComputeLevelValue(level).ToString());
    }

    public override string GetEffectDescription(Targeting targeting, bool active)
    {
        // The builder is cleared first. The key becomes EFFECT_MODIFY_DURATION_TARGET or _CASTER,
        // followed by one underscore and tag per buff type, and is then localised.
        StringBuilder.Remove(0, StringBuilder.Length);
        StringBuilder.Append("EFFECT_MODIFY_DURATION");
        StringBuilder.Append("_");
        StringBuilder.Append(Mode.ToString().ToUpper());
        for (int i = 0; i < BuffTypes.Count; i++)
        {
            StringBuilder.Append("_");
            StringBuilder.Append(BuffTypes[i].GetTag());
        }
        return StringBuilder.ToString().Localise();
    }

    public bool UpdateModifiers(List<BuffType> buff_types)
    {
        // The old tags are copied before clearing so the rebuilt list can be compared against them
        // afterwards.
        List<string> prev_types = new List<string>();
        prev_types.AddRange(ModifierTypes);
        ModifierTypes.Clear();
        // Null buff_types is allowed and contributes nothing, and empty tags are skipped in both
        // loops.
        if (buff_types != null)
        {
            foreach (BuffType buffType in buff_types)
            {
                string tag = buffType.GetTag();
                if (tag != string.Empty)
                {
                    ModifierTypes.Add(tag);
                }
            }
        }
        // Configured BuffTypes are appended after the passed ones.
        foreach (BuffType buffType in BuffTypes)
        {
            string tag = buffType.GetTag();
            if (tag != string.Empty)
            {
                ModifierTypes.Add(tag);
            }
        }
        bool changed = false;
        // SequenceEqual compares order as well as content, so the same tags in a different order
        // count as a change.
        if (!ModifierTypes.SequenceEqual(prev_types))
        {
            changed = true;
        }
        return changed;
    }

    public bool Match(Card card)
    {
        // Only limit-break cards can match, and only when LIMIT_BREAK is among the tags; every
        // other card returns false.
        if (card.LimitBreak)
        {
            if (ModifierTypes.Contains("LIMIT_BREAK"))
            {
                return true;
            }
        }
        return false;
    }

    public bool Match(CardEffectBase effect)
    {
        // With no filter, any effect matches.
        if (ModifierTypes.Count == 0)
        {
            return true;
        }
        // Otherwise the effect's upper-cased status type must be listed, so effects of type None
        // never pass a non-empty filter.
        if (effect.StatusEffectType != Card.ECardEffect.None && ModifierTypes.Contains(effect.StatusEffectType.ToString().ToUpper()))
        {
            return true;
        }
        return false;
    }

    public override void OnApply(GameObject target)
    {
        Combatant combatant = null;
        if (Mode == EMode.Target)
        {
            combatant = target.GetComponent<Combatant>();
        }
        else
        {
            combatant = Owner;
        }
        // In Target mode, a target without a Combatant component leaves nothing to modify.
        if (combatant)
        {
            List<GameObject> effects = combatant.GetActiveEffects();
            for (int i = 0; i < effects.Count; i++)
            {
                Charge charge = effects[i].GetComponent<Charge>();
                CardEffectBase cardEffect = effects[i].GetComponent<CardEffectBase>();
                if (charge && cardEffect)
                {
                    if (Match(cardEffect))
                    {
                        // Charges whose counter reads -1 are skipped, and a negative Value lowers
                        // EndValue.
                        if (charge.ChargeCounter.CurrentValue != -1)
                        {
                            charge.EndValue += Value;
                        }
                    }
                }
            }
        }
    }
}
