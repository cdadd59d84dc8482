/*
 * Card effect that randomly speeds up or slows down a card's turn timing each time it is applied,
 * setting the inherited factor and notch direction before calling the base OnApply.
 */
using System;
using UnityEngine;

//Implements the Temporal Sickness card effect
[RequireComponent(typeof(CardTargeting))]
[AddComponentMenu("Card/Effects/Card Speed Warp")]
public class CardSpeedWarp : TurnSpeedModifier
{
    public bool SpeedUp;
    protected override void Awake()
    {
        base.Awake();
        SpeedUp = true;
        factor = 1f + percentageValue / 100f;
        directedNotches = -numNotches;
    }

    public override void OnApply(GameObject target)
    {
        // This is a coin flip: Random.value above 0.5 speeds up. At 20 percent that gives factor
        // 1.2 with -numNotches; otherwise it gives factor 0.8 with +numNotches.
        SpeedUp = (UnityEngine.Random.value > 0.5f);
        if (SpeedUp)
        {
            factor = 1f + percentageValue / 100f;
            directedNotches = -numNotches;
        }
        else
        {
            factor = 1f - percentageValue / 100f;
            directedNotches = numNotches;
        }
        base.OnApply(target);
    }
}
