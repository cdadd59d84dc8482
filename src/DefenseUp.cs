/*
 * Receiving-side damage scaler set up in Awake from its configured numbers: Value keeps the
 * absolute amount as is and Factor is one minus the percentage over a hundred.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/CombatantDefenseUp")]
public class DefenseUp : HealthModificationScaler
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
        Value = AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        // A PercentageValue of 20 gives 0.8; above 100 the factor turns negative, and
        // GetCombinedFactor clamps only the final sum at zero.
        Factor = 1 - (float)PercentageValue/100.0f;
    }
 } 
