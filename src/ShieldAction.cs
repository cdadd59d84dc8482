/*
 * Drives a shield block through performer animation triggers. When the action performs, a shield
 * that is already out is first sheathed, and the shield is drawn again only after the animator
 * returns from the sheathe state to idle.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;

[AdvancedInspector (true)]
public class ShieldAction : ActionBase
{  
    /// <summary>
    /// Set while waiting for the sheathe animation to finish; cleared before the shield is redrawn.
    /// </summary>
    private bool SheathingShield = false;
    int DrawShieldStateID = Animator.StringToHash("Combat.DrawShield");
    int IdleStateID = Animator.StringToHash("Combat.Idle");
	protected int SheatheShieldStateID = Animator.StringToHash("Combat.SheatheShield");

	public override void Init (Performer performer, List<Performer> targets)
	{
		base.Init (performer, targets);
	}

	protected override void OnStateChanged (State old_state, State new_state)
	{
        base.OnStateChanged (old_state, new_state);
		switch(new_state)
        {
            case State.Charging:
                // ChargeShield fires only when no physical shield is out but the performer is
                // playing one.
                if (!Performer.HasPhysicalShield() && Performer.IsPlayingPhysicalShield())
                    Performer.SetTrigger("ChargeShield");
                break;
            case State.PerformingAction:
				if (Performer.HasPhysicalShield())
				{
					Performer.SetTrigger ("SheatheShield");
					SheathingShield = true;
				}
				else
                    DrawShield ();
                break;
            case State.CleaningUp:
                CleanUp ();
                break;
        }
 	}

    /// <summary>
    /// The block effect is applied at once unless the action defines a PerformAction custom event,
    /// which applies it later.
    /// </summary>
    private void DrawShield ()
    {
        Performer.SetTrigger ("DrawShield");

        // If not using custom events, just Deal the damage/block right now.
		// Otherwise it will be dealth when the event is triggered
		if (!CustomEvents.ContainsKey ("PerformAction"))
			ApplyEffect ();		
	}

	public override void OnAnimationStateChanged (int prev_state, int new_state)
	{
		base.OnAnimationStateChanged (prev_state, new_state);
		if (new_state == DrawShieldStateID)
		{
			// Block has started
		}

		if (new_state == IdleStateID && prev_state == DrawShieldStateID)
		{
			// End of block. Begin Cleanup
		}

		if (SheathingShield && prev_state == SheatheShieldStateID && new_state == IdleStateID)
		{
			SheathingShield = false;
			DrawShield ();
		}

	}
	
	public override void CleanUp ()
	{
		base.CleanUp ();
	}
}
