/*
 * Sets a slowing factor from the percentage (20 gives 0.8) and positive notches.
 */
using UnityEngine;

[RequireComponent(typeof(CardTargeting))]
[AddComponentMenu("Card/Effects/Card Slow Down")]
public class CardSlowDown : TurnSpeedModifier
{
	protected override void Awake()
	{
		base.Awake();
		factor = 1f - percentageValue / 100f;
		directedNotches = numNotches;
	}
}
