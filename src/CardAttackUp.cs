/*
 * Scales damage dealt by the targeted card upward. Awake runs the base Awake, then stores
 * AbsoluteValue negated in Value and sets Factor to one plus the percentage.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;

[RequireComponent(typeof(CardTargeting))]
[AddComponentMenu("Card/Effects/CardAttackUp")]
[AdvancedInspector(true)]
public class CardAttackUp : HealthModificationScaler
{
    public CardAttackUp()
    {
    }

    protected override void Awake()
    {
        base.Awake();
        ComputeDamage();
        ComputeFactor();
    }

    public override ModifierDirection Direction
    {
        get { return ModifierDirection.Dealing; }
    }

    public override EModifierType ModifierType
    {
        get { return EModifierType.Damage; }
    }

    public override void ComputeDamage()
    {
        // The sign is the opposite of CardAttackDown, which stores AbsoluteValue unchanged.
        Value = -AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        // For example, a PercentageValue of 25 gives a Factor of 1.25.
        Factor = 1 + PercentageValue / 100f;
    }
}
