/*
 * Card effect that ends matching status effects on its target. OnApply scans the target's active
 * effects and terminates each one that both matches CureType and is in the card manager's curable
 * list. If anything was cured, it sends an OnCureSuccess reactable event to the owner and to the
 * target combatant. GetEffectDescription builds a localisation key from the cure category and the
 * targeting kind, unless a Charge component is attached.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using AdvancedInspector;
using UnityEngine;

public class Cure : CardEffectBase
{
    [JsonProperty("resistanceType")]
    public EStatusEffectCategory CureType;
    /// <summary>
    /// Read only when CureType is StatusEffect, which is also the only case in which the inspector
    /// shows it.
    /// </summary>
    [JsonProperty("curedStatusEffect"), Inspect("IsStatusEffect")]
    public Card.ECardEffect CuredStatusEffect;
    /// <summary>
    /// Passed unchanged to Terminate for each cured effect.
    /// </summary>
    [JsonProperty("destroyMode")]
    public EStatusEffectDestroyMode DestroyMode;
    private bool IsStatusEffect() { return CureType == EStatusEffectCategory.StatusEffect; }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);

        bool curedSomething = false;
        

        EffectTarget et = target.GetComponent<EffectTarget>();
        if (et)
        {
            List<CardEffectBase> effects = et.GetActiveEffectsOfType<CardEffectBase>(false);
            foreach (CardEffectBase customEffect in effects)
            {
                bool match = Match(customEffect);
                // An effect is cured only if it passes both the category match and the global
                // curable list; matching the category alone is not enough.
                bool bestEffect = SingletonConfig<CardManager>.Instance.CurableEffects.Contains(customEffect.StatusEffectType);
                if (match && bestEffect)
                {
                    string log_message = string.Empty;
                    Combatant combatant = target.GetComponent<Combatant>();
                    // The cure message is built only for combatant targets; for a status type
                    // named Foo it localises EFFECT_FOO inside EFFECT_CURED. Other targets are
                    // terminated with an empty message.
                    if (combatant)
                    {
                        
                        log_message = string.Format("EFFECT_CURED".Localise(), ("EFFECT_" + customEffect.StatusEffectType.ToString().ToUpper()).Localise());
                    }

                    customEffect.Terminate(DestroyMode, log_message, null);
                    curedSomething = true;
                }
            }
        }

        if (curedSomething)
        {
            // Reactions need an Owner, so a successful cure without one raises no event. The
            // target is informed only if it is a combatant.
            if (Owner)
            {
                Combatant otherCombatant = target.GetComponent<Combatant>();
                ReactableEvent reaction = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnCureSuccess, Owner, otherCombatant, 0);
                Owner.InformOfReactableEvent(reaction);
                if (otherCombatant)
                {
                   otherCombatant.InformOfReactableEvent(reaction);
                }
            }
        }
    }

    /// <summary>
    /// Maps the category to a test: StatusEffect needs an exact status type, DoT, DeBuff and
    /// Weakening use the card manager's classifiers, and All accepts anything. Any other category
    /// matches nothing.
    /// </summary>
    bool Match(CardEffectBase effect)
    {
        switch(CureType)
        {
            case EStatusEffectCategory.StatusEffect:
                if (CuredStatusEffect == effect.StatusEffectType)
                {
                    return true;
                }
                break;
            case EStatusEffectCategory.DoT:
                if (SingletonConfig<CardManager>.Instance.IsDoT(effect))
                {
                    return true;
                }
                break;
            case EStatusEffectCategory.DeBuff:
                if (SingletonConfig<CardManager>.Instance.IsDeBuff(effect))
                {
                    return true;
                }
                break;
            case EStatusEffectCategory.Weakening:
                if (SingletonConfig<CardManager>.Instance.IsWeakening(effect))
                {
                    return true;
                }
                break;
            case EStatusEffectCategory.All:
                return true;
        }
        return false;
    }

    public override string GetEffectDescription(Targeting targeting, bool active)
    {
        // With a Charge attached, the description is left to the base class.
        Charge charge = GetComponent<Charge>();
        if (charge == null)
        {
            CombatantTargeting combatTarget = targeting as CombatantTargeting;
            // A multi-target combatant cure-all gets its own key. Every other case is assembled as
            // EFFECT_<type>_CURE plus a _COMBATANT or _CARD suffix, so DoT on card targeting gives
            // EFFECT_DOT_CURE_CARD.
            if (combatTarget && combatTarget.TargetMode == Targeting.ETargetMode.Multi && CureType == EStatusEffectCategory.All)
            {
                return "HERO_ABILITY_EFFECT_CURE_ALL_ALLIES".Localise();
            }
            else
            {
                StringBuilder sb = CardEffectBase.StringBuilder;
                // The reused builder from CardEffectBase is emptied before appending.
                sb.Remove(0, sb.Length);
                sb.Append("EFFECT_");
                switch (CureType)
                {
                    case EStatusEffectCategory.StatusEffect:
                        sb.Append(CuredStatusEffect.ToString().ToUpper());
                        break;
                    default:
                        sb.Append(CureType.ToString().ToUpper());
                        break;
                }
                sb.Append("_CURE");
                CardTargeting cardTarget = targeting as CardTargeting;
                if (combatTarget)
                {
                    sb.Append("_COMBATANT");
                }
                else if (cardTarget)
                {
                    sb.Append("_CARD");
                }

                return sb.ToString().Localise();
            }
        }
        else
        {
            return base.GetEffectDescription(targeting, active);
        }
    }
}
