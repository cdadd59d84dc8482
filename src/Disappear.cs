/*
 * Hides a combatant's performer for the effect's lifetime: applying flags it as disappearing and
 * destroys its props, and finishing clears the flag and recreates them. Performers without a
 * parent transform are left alone.
 */
using UnityEngine;

public class Disappear : CardEffectBase 
{
	private Performer targetPerformer;

	public override void OnApply(GameObject target)
	{
		base.OnApply(target);
		
		Combatant c = target.GetComponent<Combatant>();
		
		if (c != null && c.Performer != null && c.Performer.transform.parent != null)
		{
			c.Performer.Disappearing = true;
			c.Performer.DestroyProps();
			targetPerformer = c.Performer;
		}
	}
	
	public override void OnFinished()
	{
		base.OnFinished();

		if (targetPerformer != null)
		{
			targetPerformer.Disappearing = false;
			targetPerformer.RecreateProps();
		}
	}
	
	public void OnAllyDied()
	{
	}
}
