/*
 * Discards the owning card through its combatant when a charge with the same parent becomes fully
 * charged.
 */
using UnityEngine;

[AddComponentMenu("Card/Discard Card On Charge")]
public class DiscardCardOnCharge : CardEffectBase
{

    public DiscardCardOnCharge()
    {
    }

    /// <summary>
    /// The Card and the Combatant are both looked up from this object upward, so this component
    /// must sit beneath them.
    /// </summary>
    public void OnFullyCharged(Charge charge)
    {
        if (charge.transform.parent == this.transform.parent)
        {
            Debug.Log(string.Format("DiscardCardOnCharge {0} {1}", charge, this));

            GetComponentInParent<Combatant>().DiscardCard(GetComponentInParent<Card>());
        }
    }
}
