/*
 * Value type describing a battle event that reactive abilities may respond to. It holds the
 * condition, an optional status effect or attack type, the source and target combatants, and a
 * number. Each of the three constructors sets the sub-type it takes and leaves the other at None.
 * Match compares the event with an ArchetypeAbilityApplyEffects' condition settings, and Trigger
 * calls it before any other check.
 */
using UnityEngine;

public struct ReactableEvent
{
    public ArchetypeAbilityApplyEffects.ECondition condition;
    public Card.ECardEffect statusEffect;
    public Card.ECardAttackType attackType;
    public Combatant source;
    public Combatant target;
    /// <summary>
    /// ApplyToTargets passes this number to percentage-based heal and damage effects through
    /// LockInCachedValue.
    /// </summary>
    public int value;


    /// <summary>
    /// Condition with source and target
    /// </summary>
    public ReactableEvent(ArchetypeAbilityApplyEffects.ECondition condition, Combatant source, Combatant target, int value = 0)
    {
        this.condition  = condition;
        this.source     = source;
        this.target     = target;
        this.value      = value;
        statusEffect    = Card.ECardEffect.None;
        attackType      = Card.ECardAttackType.None;
    }


    /// <summary>
    ///  Condition with source, target and attack type
    /// </summary>
    public ReactableEvent(ArchetypeAbilityApplyEffects.ECondition condition, Card.ECardAttackType attack_type, Combatant source, Combatant target, int value = 0)
    {
        this.condition  = condition;
        this.source     = source;
        this.target     = target;
        this.value      = value;
        statusEffect    = Card.ECardEffect.None;
        attackType      = attack_type;
    }


    /// <summary>
    ///  Condition with source, target and status effect
    /// </summary>
    public ReactableEvent(ArchetypeAbilityApplyEffects.ECondition condition, Card.ECardEffect status_effect, Combatant source, Combatant target, float value = 0)
    {
        this.condition  = condition;
        this.source     = source;
        this.target     = target;
        statusEffect    = status_effect;
        attackType      = Card.ECardAttackType.None;
        // The float is rounded with Unity's RoundToInt, which rounds halves to the even integer,
        // so 2.5 gives 2 and 3.5 gives 4.
        this.value      = Mathf.RoundToInt(value);
    }

    
    /// <summary>
    /// Check if this event matches the ability conditions
    /// </summary>
    public bool Match(ArchetypeAbilityApplyEffects ability)
    {
        if (condition != ability.Condition)
        {
            return false;
        }

        // Only these two conditions compare sub-types, so an OnDamage event matches any OnDamage
        // ability whatever its StatusEffect or AttackType fields hold; direction is checked later
        // by Trigger.
        switch(condition)
        {
            case ArchetypeAbilityApplyEffects.ECondition.OnStatusEffect:
                if (statusEffect != ability.StatusEffect)
                {
                    return false;
                }
                break;
            case ArchetypeAbilityApplyEffects.ECondition.OnAttackType:
                if (attackType != ability.AttackType)
                {
                    return false;
                }
                break;
        }

        return true;
    }
}
