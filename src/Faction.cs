/*
 * An effect target for a whole side of the battle, with id 0 for the player and 1 for prisoners,
 * that logs each effect added or removed after the base handling.
 */
using UnityEngine;

public class Faction : EffectTarget
{
    public const int Player = 0;
    public const int Prisoners = 1;

    public override void OnEffectAdded(GameObject effect)
    {
        base.OnEffectAdded(effect);
        Debug.Log("Faction OnEffectAdded " + effect);


    }
    public override void OnEffectRemoved(CardEffectBase effect)
    {
        base.OnEffectRemoved(effect);
        Debug.Log("Faction OnEffectRemoved " + effect);
    }
}
