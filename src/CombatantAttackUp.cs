/*
 * Damage-dealing scaler that strengthens a combatant's outgoing attacks. Awake derives Value and
 * Factor from the configured amounts, so 25 percent gives Factor 1.25.
 */
using UnityEngine;
using AdvancedInspector;

//Implements the Leveled Enhances Attack card effect
[AdvancedInspector(InspectDefaultItems = true)]
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/CombatantAttackUp", 0)]
public class CombatantAttackUp : HealthModificationScaler
{
    protected override void Awake()
    {
        base.Awake();
        ComputeDamage();
        ComputeFactor();
    }

    public override ModifierDirection Direction
    {
        get { return HealthModificationScaler.ModifierDirection.Dealing; }
    }

    public override EModifierType ModifierType
    {
        get
        {
            return HealthModificationScaler.EModifierType.Damage;
        }
    }

    public override void ComputeDamage()
    {
        // Value is the negated AbsoluteValue, the opposite sign to CombatantAttackDown's Value, so
        // an absolute amount of 10 stores -10.
        Value = -AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        Factor = 1f + PercentageValue / 100f;
    }
}
