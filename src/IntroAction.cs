using System.Collections.Generic;

/// <summary>
/// The performer's battle intro: no charging and no card, it performs straight away and is done
/// once the performer is back to idle.
/// </summary>
public class IntroAction : ActionBase
{
	public override void Init(Performer performer, List<Performer> targets)
	{
		base.Init(performer, targets);
		CurrentState = State.PerformingAction;
	}
}
