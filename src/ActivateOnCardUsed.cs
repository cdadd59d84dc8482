/*
 * After this effect is applied, using a card enables Target and applies it to the parent.
 */
using UnityEngine;

public class ActivateOnCardUsed : CardEffectBase
{
	public CardEffectBase Target;

	public override void OnCardUsed()
	{
		if (applied && Target)
		{
			Target.enabled = true;
			Target.OnApply(base.gameObject.transform.parent.gameObject);
		}
	}
}
