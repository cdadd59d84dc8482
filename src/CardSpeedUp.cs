/*
 * Sets a speeding factor from the percentage (20 gives 1.2) and negated notches.
 */
using UnityEngine;

[RequireComponent(typeof(CardTargeting))]
[AddComponentMenu("Card/Effects/Card Speed Up")]
public class CardSpeedUp : TurnSpeedModifier
{
	protected override void Awake()
	{
		base.Awake();
		factor = 1f + percentageValue / 100f;
		directedNotches = -numNotches;
	}
}
