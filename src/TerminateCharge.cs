/*
 * Completes the target's charge by adding exactly the remainder: a counter at 3 with end value 5
 * gets 2.
 */
using UnityEngine;
using AdvancedInspector;

[AddComponentMenu("Card/Effects/TerminateCharge", 0)]
[RequireComponent(typeof(EffectTargeting))]
public class TerminateCharge : CardEffectBase
{
	public override void OnApply( GameObject target )
	{
		Charge charge = target.GetComponent<Charge>();
		if( charge )
		{
			charge.AddCharge( charge.ChargeCounter.EndValue - charge.ChargeCounter.CurrentValue );
		}
	}
}
