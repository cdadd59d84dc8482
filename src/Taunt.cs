/*
 * Card effect that adds no behaviour beyond the base effect.
 */
using UnityEngine;

public class Taunt : CardEffectBase
{
    #region CardEffect

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
    }

    #endregion

}
