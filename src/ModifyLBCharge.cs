/*
 * On apply, moves the target combatant's limit-break charge counter by Value. Drain counts it down
 * and Fill counts it up.
 */
using UnityEngine;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Modify LB Charge")]
[AdvancedInspector(InspectDefaultItems = true)]
public class ModifyLBCharge : CardEffectLevelUpBase
{
    public enum EMode
    {
        Drain,
        Fill,
    }

    public EMode Mode = EMode.Drain;

    public override string GetLevelValueDescription(int evoLevel, int level)
    {
        return LevelUpData.ComputeLevelValue(level).ToString();
    }

    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        return LevelUpData.ComputeLevelValue(level).ToString();
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
        Combatant combatant = target.GetComponent<Combatant>();
        // Nothing happens when the target has no Combatant, no limit-break card, or a card without
        // a Charge component.
        if (combatant && combatant.LimitBreakCard)
        {
            Charge charge = combatant.LimitBreakCard.GetComponent<Charge>();
            if (charge)
            {
                if (Mode == EMode.Drain)
                {
                    // Drain passes the negated value, so a Value of 3 counts -3.
                    charge.ChargeCounter.Count(-Value);
                }
                else
                {
                    charge.ChargeCounter.Count(Value);
                }
            }
        }
    }
}
