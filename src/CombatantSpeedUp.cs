/*
 * Turn-speed modifier that speeds a combatant up: Awake raises factor by percentageValue percent
 * with negative notches.
 */
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Combatant Speed Up")]
public class CombatantSpeedUp : TurnSpeedModifier
{
    protected override void Awake()
    {
        base.Awake();
        factor = 1f + percentageValue / 100f;
        directedNotches = -numNotches;
    }
}
