/*
 * Damage-dealing scaler that weakens a combatant's outgoing attacks. Awake computes Value from
 * AbsoluteValue and Factor from PercentageValue, so 25 percent yields Factor 0.75.
 */
using UnityEngine;
using AdvancedInspector;

//Implements the Shrink card effect
[AdvancedInspector(InspectDefaultItems = true)]
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/CombatantAttackDown", 0)]
public class CombatantAttackDown : HealthModificationScaler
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
        // Value is kept at the positive AbsoluteValue, the opposite sign to CombatantAttackUp's
        // Value.
        Value = AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        Factor = 1f - PercentageValue / 100f;
    }
}
