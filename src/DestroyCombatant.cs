/*
 * Removes the targeted combatant from the game and, if it has a performer, runs its
 * death-celebration check, shuts its status effects down and destroys the performer's parent
 * object.
 */
using UnityEngine;
using Newtonsoft.Json;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Destroy Combatant")]
public class DestroyCombatant : CardEffectBase
{
	public override void OnApply(GameObject target)
	{
		Combatant c = target.GetComponent<Combatant>();
		if (c)
		{
			Game.Instance.DestroyCombatant(c);
			

			Performer p = c.Performer;
			if(p)
			{
				p.TriggerDeathCelebrationIfAppropriate();
				p.ShutdownStatusEffects();
				Destroy(p.transform.parent.gameObject);
			}
		}
	}
	
	public override void OnFinished()
	{

	}
}
