using System.Collections.Generic;

// The performer's battle intro: no charging and no card; it performs at once and ends back at idle.
public class IntroAction : ActionBase
{
	public override void Init(Performer performer, List<Performer> targets)
	{
		base.Init(performer, targets);
		CurrentState = State.PerformingAction;
	}
}
