/*
 * Turn-speed modifier that slows a combatant: Awake lowers factor by percentageValue percent and
 * uses positive notches.
 */
using UnityEngine;

//Implements the Lame Foot card effect
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Combatant Slow Down")]
public class CombatantSlowDown : TurnSpeedModifier
{
    protected override void Awake()
    {
        base.Awake();
        factor = 1f - percentageValue / 100f;
        directedNotches = numNotches;
    }
}
