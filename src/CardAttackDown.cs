/*
 * Scales damage dealt by the targeted card downward. Awake runs the base Awake, then copies
 * AbsoluteValue into Value and sets Factor to one minus the percentage. Direction and ModifierType
 * mark the change as damage being dealt.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;

[RequireComponent(typeof(CardTargeting))]
[AddComponentMenu("Card/Effects/CardAttackDown")]
[AdvancedInspector(true)]
public class CardAttackDown : HealthModificationScaler
{

    public CardAttackDown()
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
        Value = AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        // For example, a PercentageValue of 25 gives a Factor of 0.75, and 100 gives 0.
        Factor = 1 - PercentageValue / 100f;
    }
}
