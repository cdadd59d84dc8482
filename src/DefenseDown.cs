/*
 * Receiving-side damage scaler whose Awake, after the base Awake, derives its working numbers from
 * the configured ones: Value becomes the negated absolute amount and Factor one plus the
 * percentage over a hundred.
 */
using UnityEngine;
using Newtonsoft.Json;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/CombatantDefenseDown")]
public class DefenseDown : HealthModificationScaler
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
            return EModifierType.Damage;
        }
    }

    public override void ComputeDamage()
    {
        Value = -AbsoluteValue;
    }
    
    public override void ComputeFactor()
    {
        // A PercentageValue of 20 gives a Factor of 1.2.
        Factor = 1 + (float)PercentageValue / 100.0f;
    }
}
