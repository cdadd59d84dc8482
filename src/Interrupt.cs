/*
 * Knocks notches off the charge of the combatant this effect sits under: its frozen charge if it
 * has one, otherwise its notch charge. InterruptOnAttacked does this on apply and again on each
 * damage after its first Update.
 */
using UnityEngine;
using Newtonsoft.Json;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Interrupt")]
public class Interrupt : CardEffectBase 
{
	[JsonProperty("numNotches")]
	public int NumNotches;
	
	protected void DoInterrupt()
	{
		// The combatant comes from this effect's own parents, not from the apply target.
		Combatant combatant = this.transform.GetComponentInParent<Combatant>();
		if (combatant)
		{
			if (combatant.FrozenCharge)
			{
				// A non-negative count subtracts and clamps at zero, e.g. 5 minus 3 leaves 2 and 2
				// minus 3 leaves 0; a negative count empties the charge.
				if(NumNotches >= 0)
				{
					combatant.FrozenCharge.ChargeCounter.CurrentValue -= NumNotches; 
					if (combatant.FrozenCharge.ChargeCounter.CurrentValue < 0)
						combatant.FrozenCharge.ChargeCounter.CurrentValue = 0;                
				}
				else
				{
					combatant.FrozenCharge.ChargeCounter.CurrentValue = 0;  
				}
			}
			else
			{
                if (NumNotches >= 0)
                {
				    combatant.NotchCharge.ChargeCounter.CurrentValue -= NumNotches; 
				    if (combatant.NotchCharge.ChargeCounter.CurrentValue < 0)
					    combatant.NotchCharge.ChargeCounter.CurrentValue = 0; 
                }
                else
                {
					combatant.NotchCharge.ChargeCounter.CurrentValue = 0; 
				}
			}
		}
	}
	
	public override void OnApply( GameObject target)
	{
		base.OnApply(target);
		
		DoInterrupt();
	}	
}


public class InterruptOnAttacked : Interrupt
{
    /// <summary>
    /// Cleared after the first Update, so damage before then does not interrupt.
    /// </summary>
    private bool _FirstFrame = true;

	public override void Update()
	{
		base.Update();
        _FirstFrame = false;
	}

	public override void OnDamaged()
	{
        // Hack for now to work around the issue with first frame thing being run in the update loop
        if(!_FirstFrame)
            DoInterrupt();
	}
}
