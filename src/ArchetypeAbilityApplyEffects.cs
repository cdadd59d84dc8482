/*
 * Reactive performer that applies its child effects when a battle event matching its configured
 * condition occurs. Trigger filters a ReactableEvent in a fixed order: the condition match, the
 * once-per-round limit, a probability roll at the owning ability's level, and the event's
 * direction relative to Combatant. ApplyToTargets then points Combatant.TargetCombatant at a
 * chosen combatant for each Targeting, gathers that Targeting's targets and applies the ability's
 * effects to them. Combatant must be set before Trigger runs. GetDescription builds localised
 * condition text from the same fields before handing effect text to the base class, and OnValidate
 * fills in Probability defaults in the editor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using Inspect = AdvancedInspector.InspectAttribute;

/// <summary>
/// Applies effects on other events in battle.
/// </summary>
public class ArchetypeAbilityApplyEffects : ArchetypeAbilityApplyEffectBase
{
    /// <summary>
    /// The event condition to wait on.
    /// </summary>
    [JsonProperty(PropertyName = "condition")]
    public ECondition Condition;

    /// <summary>
    /// Shown in the inspector only while Condition is OnStatusEffect, and only compared by
    /// ReactableEvent.Match in that case.
    /// </summary>
    [Inspect("ShowStatusEffect")]
    [JsonProperty(PropertyName = "statusEffect")]
    public Card.ECardEffect StatusEffect;

    /// <summary>
    /// Not serialised to JSON, unlike the other settings; shown only while Condition is
    /// OnAttackType.
    /// </summary>
    [Inspect("ShowAttackType")]
    public Card.ECardAttackType AttackType;

    /// <summary>
    /// Direction of the effect.
    /// </summary>
    [JsonProperty(PropertyName = "direction")]
    public EDirection Direction;

    /// <summary>
    /// The probability of triggering the effect
    /// </summary>
    [JsonProperty(PropertyName = "probability")]
    public LevelUpDataWithBaseIntValue Probability;

    /// <summary>
    /// If true, the effect will only trigger once per round.
    /// </summary>
    [JsonProperty(PropertyName = "oncePerRound")]
    public bool OncePerRound;

    /// <summary>
    /// When false, ApplyToTargets skips any target that already carries an active effect from an
    /// ability with the same Id.
    /// </summary>
    [JsonProperty(PropertyName = "canTriggerWhenAlreadyApplied")]
    public bool CanTriggerWhenAlreadyApplied;

    /// <summary>
    /// Each name becomes part of the localisation key in GetDescription, and ReactableEvent carries
    /// one of these values to be matched.
    /// </summary>
    public enum ECondition
    {
        OnDamage,
        OnStatusEffect,
        OnAttackType,
        OnDamageOverTimeApplied,
        OnCureSuccess,
        OnShieldBreak,
        OnShield
    }


    /// <summary>
    /// Dealt requires the event's source to be Combatant and Received requires its target to be;
    /// the name is also the last segment of the condition key.
    /// </summary>
    public enum EDirection
    {
        Dealt,
        Received
    }

    #region ARCHETYPE BEHAVIOUR
    /// <summary>
    /// Combatant on which the ability is applied
    /// </summary>
    public Combatant Combatant
    {
        get;
        set;
    }
    #endregion


    /// <summary>
    /// Used as the inspector visibility callback and by GetDescription to decide whether the
    /// status-effect segment joins the key.
    /// </summary>
    private bool ShowStatusEffect()
    {
        return Condition == ECondition.OnStatusEffect;
    }

    private bool ShowAttackType()
    {
        return Condition == ECondition.OnAttackType;
    }

    /// <summary>
    /// Editor callback that fills in Probability. A missing object is created; missing levelUpData
    /// is created with baseValue 100. When Globals is available, a nonzero base value for the
    /// category replaces baseValue, and an uncategorised ("" or "None") probability still at 0 is
    /// reset to 100.
    /// </summary>
    public void OnValidate()
    {
        if(Probability == null)
        {
            Probability = new LevelUpDataWithBaseIntValue();
        }

        if(Probability != null && Probability.levelUpData == null)
        {
            Probability.levelUpData = new LevelUpData();
            Probability.baseValue = 100;
        }

        if (Probability != null)
        {
            var globals = Globals.GetGlobals();
            if (globals != null)
            {
                int value = 0;
                // A returned 0 is treated as no entry and leaves baseValue unchanged.
                globals.GetBaseIntValue(Probability.levelUpData.Category, ref value);

                if(value != 0)
                {
                    Probability.baseValue = value;
                }

                if(Probability.levelUpData.Category == string.Empty || Probability.levelUpData.Category == "None")
                {
                    if(Probability.baseValue == 0)
                    {
                        Probability.baseValue = 100;
                    }
                }
            }




        }
    }

    /// <summary>
    /// Gets the desription for this ability on the beginning of the round or on the target.
    /// </summary>
    public override void GetDescription(ref List<string> description, ref List<string> condition, int prev_level, int new_level)
    {
        // Probabilities at both levels feed the chance text; 50 then 60 yields "50 <sprite=6> 60".
        int prevProbability = Probability.ComputeLevelValue(prev_level);
        int newProbability = Probability.ComputeLevelValue(new_level);
        string probabilityValue = prevProbability != newProbability ? string.Format("{0} <sprite=6> {1}", prevProbability, newProbability) : newProbability.ToString();
        if (ConditionInfoOverride != string.Empty)
        {
            // Chance text depends on the previous level only: at 100 or more, the override is
            // added without being formatted.
            if(prevProbability < 100)
            {
                condition.Add(string.Format(ConditionInfoOverride.Localise(), probabilityValue));
            }
            else
            {
                condition.Add(ConditionInfoOverride.Localise());
            }
        }
        else
        {
            if (OncePerRound)
            {
                condition.Add("ONCE_PER_ROUND".Localise());
            }

            // For example OnDamage with Dealt builds "ABILITY_ONDAMAGE_DEALT", while OnAttackType
            // adds the upper-cased attack type before the direction.
            StringBuilder keyBuilder = new StringBuilder();
            keyBuilder.Append("ABILITY_");
            keyBuilder.Append(Condition.ToString().ToUpper());
            if (ShowStatusEffect())
            {
                keyBuilder.Append("_");
                keyBuilder.Append(StatusEffect.ToString().ToUpper());
            }
            if (ShowAttackType())
            {
                keyBuilder.Append("_");
                keyBuilder.Append(AttackType.ToString().ToUpper());
            }
            keyBuilder.Append("_");
            keyBuilder.Append(Direction.ToString().ToUpper());

            condition.Add(keyBuilder.ToString().Localise());

            if(prevProbability < 100)
            {
                condition.Add(string.Format("PERK_CHANCE".Localise(), probabilityValue));
            }
        }


        // Add the actual effect.
        base.GetDescription(ref description, ref condition, prev_level, new_level);
    }

    /// <summary>
    /// Trigger all battle effects
    /// </summary>
    public void Trigger(ReactableEvent reactable_event)
    {
        // Rejects events whose condition differs, and for status-effect or attack-type conditions
        // also those whose sub-type differs.
        if (!reactable_event.Match(this))
        {
            return;
        }

        // Check once per round
        if (OncePerRound && HasTriggeredForRound(DungeonFlow.Instance.CurrentRoomNumber))
        {
            return;
        }

        // Check chance of application
        int probability = 0;
        // Without an owning ability the probability stays 0.
        if (Ability != null)
        {
            probability = Probability.ComputeLevelValue(Ability.Level);
        }


        // The roll maps Random.value to a whole number from 0 to 100 and fails when it exceeds the
        // probability, so at 30 only rolls 0 to 30 go on; values of 100 or more skip the roll.
        if (probability < 100)
        {
            if (Mathf.RoundToInt(UnityEngine.Random.value * 100) > probability)
            {
                return;
            }
        }

        // The round is recorded only after the direction check passes, so an event in the wrong
        // direction does not use up the once-per-round allowance.
        if ((Direction == EDirection.Dealt && reactable_event.source == Combatant)
            || (Direction == EDirection.Received && reactable_event.target == Combatant))
        {
            TriggerForRound(DungeonFlow.Instance.CurrentRoomNumber);
            // ApplyToTargets overwrites TargetCombatant for every Targeting, sometimes with null,
            // so the holder's own target is restored afterwards.
            var savedTarget = Combatant.TargetCombatant;
            ApplyToTargets(reactable_event);
            Combatant.TargetCombatant = savedTarget;
        }

    }

    /// <summary>
    /// Chooses TargetCombatant for each Targeting. Self targets self; Ally faction prefers the
    /// event target, then the source; any other faction prefers the source, then the target. It
    /// stays null if neither qualifies.
    /// </summary>
    public void ApplyToTargets(ReactableEvent reactable_event)
    {
        // Passing true includes Targeting on inactive children, unlike the effect search in the
        // base GetDescription.
        Targeting[] targeting = GetComponentsInChildren<Targeting>(true);

        // Combatant targeting the holder of the archetype ability.
        foreach (Targeting target in targeting)
        {
            // Cleared for each Targeting so a choice made for a previous one does not carry over.
            Combatant.TargetCombatant = null;

            if (target.TargetMode == Targeting.ETargetMode.Self)
            {
                Combatant.TargetCombatant = Combatant;
            }
            else if (target.TargetFaction == Targeting.ETargetFaction.Ally)
            {
                // If an ally was hit by an enemy, the event target is that ally and becomes the
                // chosen combatant.
                if (reactable_event.target && reactable_event.target.Faction == Combatant.Faction)
                {
                    Combatant.TargetCombatant = reactable_event.target;
                }
                else if(reactable_event.source && reactable_event.source.Faction == Combatant.Faction)
                {
                    Combatant.TargetCombatant = reactable_event.source;
                }

                
            }
            else
            {
                // If the holder was damaged by an enemy, the source is that enemy and is chosen
                // before the target.
                if(reactable_event.source && reactable_event.source.Faction != Combatant.Faction)
                {
                    Combatant.TargetCombatant = reactable_event.source;
                }
                else if(reactable_event.target && reactable_event.target.Faction != Combatant.Faction)
                {
                    Combatant.TargetCombatant = reactable_event.target;
                }
            }


            // In case the caster and target changed.
            target.Caster = Combatant;
            // Cached targets are cleared because Caster and TargetCombatant have just changed.
            target.ClearCachedTargets();
            List<GameObject> targets = target.GetTargets();
            foreach (GameObject obj in targets)
            {
                if (obj)
                {
                    var combatant = obj.GetComponent<Combatant>();
                    if (combatant)
                    {
                        bool isAlreadyApplied = false;
                        // With CanTriggerWhenAlreadyApplied set, the search for existing effects
                        // is skipped and effects can stack.
                        if(!CanTriggerWhenAlreadyApplied)
                        {
                            var appliedEffects = combatant.GetActiveEffectsOfType<CardEffectBase>(false);
                            foreach (var effect in appliedEffects)
                            {
                                if (effect.Ability && effect.Ability.Id == Ability.Id)
                                {
                                    isAlreadyApplied = true;
                                }
                            }
                        }

                        if (isAlreadyApplied == false)
                        {
                            // The callback receives each effect as it is applied;
                            // HealBasePercentage and DealBaseDamagePercentage effects get the
                            // event's value locked in, and other effect types are left as they
                            // are.
                            combatant.ApplyAbilityEffects(this, Ability.Level, delegate (CardEffectBase effect)
                            {
                                var healBase = effect as HealBasePercentage;
                                if (healBase)
                                {
                                    healBase.LockInCachedValue(reactable_event.value);
                                }

                                var damageBase = effect as DealBaseDamagePercentage;
                                if (damageBase)
                                {
                                    damageBase.LockInCachedValue(reactable_event.value);
                                }
                            });
                        }
                    }
                    else
                    {
                        // Targets without a Combatant are logged and skipped.
                        Debug.LogError("Non-combatant targeting not supported in passive buffs currently");
                    }
                }
            }
        }
    }
}
