/*
 * Finishes the card effect on this GameObject and destroys the object when a charge with the same
 * parent reports OnFullyCharged.
 */
using UnityEngine;

[AddComponentMenu("Card/Destroy On Charge")]
public class DestroyOnCharge : MonoBehaviour
{

    public DestroyOnCharge()
    {
    }

    /// <summary>
    /// Receives the message sent by Charge and ignores charges under other parents. OnFinished runs
    /// before Destroy, while the object still exists.
    /// </summary>
    public void OnFullyCharged(Charge charge)
    {
        if (charge.transform.parent == this.transform.parent)
        {
            CardEffectBase card_effect = GetComponent<CardEffectBase>();
            if (card_effect)
            {
                card_effect.OnFinished();
            }

            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
