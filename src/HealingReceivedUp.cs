/*
 * Receiving-side scaler of the Healing type, set up in Awake from its configured numbers: Value
 * keeps the absolute amount and Factor is one plus the percentage over a hundred, so 30 gives 1.3.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/HealingReceivedUp")]
public class HealingReceivedUp : HealthModificationScaler
{    
	protected override void Awake()
	{
		base.Awake();

        ComputeDamage();
        ComputeFactor();
	}
	
    public override ModifierDirection Direction
    {
        get
        {
            return ModifierDirection.Receiving;
        }
    }

    public override EModifierType ModifierType
    {
        get
        {
            return EModifierType.Healing;
        }
    }

    public override void ComputeDamage()
    {
        Value = AbsoluteValue;
    }
    
    public override void ComputeFactor()
    {
        Factor = 1 + (float)PercentageValue / 100.0f;
    }
}
