using System.Collections.Generic;

/// <summary>
/// The performer's battle intro: no charging and no card; it performs at once and ends back at
/// idle.
/// </summary>
public class IntroAction : ActionBase
{
	public override void Init(Performer performer, List<Performer> targets)
	{
		base.Init(performer, targets);
		CurrentState = State.PerformingAction;
	}
}
