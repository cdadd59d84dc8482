using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Archetype ability that applies a passive buff to targets at the beginning of the round.
/// </summary>
public class ArchetypeAbilityPassiveBuff : ArchetypeAbilityApplyEffectBase
{
    public bool skipFirstRound;

    [JsonProperty]
    public bool applyEachRound;

    /// <summary>
    /// Combatant on which the ability is applied
    /// </summary>
    public Combatant Combatant
    {
        get;
        set;
    }

    protected override string configType
    {
        get { return "ArchetypePassiveBuffConfig"; }
    }

    /// <summary>
    /// Gets the disription for this ability on the beginning of the round or on the target.
    /// </summary>
    public override void GetDescription(ref List<string> description, ref List<string> condition, int prev_level, int new_level)
    {
        if (ConditionInfoOverride != string.Empty)
        {
            condition.Add(ConditionInfoOverride.Localise());
        }
        else if (applyEachRound)
        {
            // applyEachRound adds the once-per-round text only when no override is set.
            condition.Add("ONCE_PER_ROUND".Localise());
        }

        base.GetDescription(ref description, ref condition, prev_level, new_level);
    }

    /// <summary>
    /// Apply ability to all targets.
    /// </summary>
    public void ApplyToTargets()
    {
        // Without the includeInactive flag, inactive Targeting children are skipped, unlike in
        // ArchetypeAbilityApplyEffects.
        Targeting[] targeting = GetComponentsInChildren<Targeting>();
        foreach (Targeting target in targeting)
        {
            target.Caster = Combatant;
            target.ClearCachedTargets();
            List<GameObject> targets = target.GetTargets();
            foreach (GameObject obj in targets)
            {
                if (obj)
                {
                    var combatant = obj.GetComponent<Combatant>();
                    if (combatant)
                    {
                        // Duplicates are always skipped, so applying again does not stack while an
                        // earlier effect from this ability is still active.
                        bool isAlreadyApplied = false;
                        var appliedEffects = combatant.GetActiveEffectsOfType<CardEffectBase>(false);
                        foreach (var effect in appliedEffects)
                        {
                            if(effect.Ability && effect.Ability.Id == Ability.Id)
                            {
                                isAlreadyApplied = true;
                            }
                        }

                        if (isAlreadyApplied == false)
                        {
                            combatant.ApplyAbilityEffects(this, Ability.Level, null);
                        }
                    }
                    else
                    {
                        Debug.LogError("Non-combatant targeting not supported in passive buffs currently");
                    }
                }
            }
        }
    }
}
