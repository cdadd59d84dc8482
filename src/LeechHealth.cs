/*
 * Health modifier whose amount is driven by linked damage effects. On card use it resets the
 * amount to zero and registers itself on each damage effect, and every later health change it is
 * told about is subtracted from that amount.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class LeechHealth : HealthModifier
{
    [SerializeField]
    [JsonProperty("amount")]
    private float Amount;
    public List<DealDamageBase> DamageEffects;

    public LeechHealth() { }

    public override void OnCardUsed()
    {
        if (DamageEffects.Count > 0)
        {
            // Resetting before linking means the amount counts only health changes reported after
            // this card use.
            Amount = 0;
            foreach (DealDamageBase dealDamageBase in DamageEffects)
            {
                dealDamageBase.LinkedHealthModifier = this;
            }
        }
        else
        {
            // With an empty list nothing is linked and Amount keeps whatever value it had before.
            Debug.LogError("Leech not linked to any damage effects: " + transform.parent.gameObject.name);
        }
    }

    protected override void OnHealthModified(int delta)
    {
        // Subtracting the delta means a delta of -5 raises Amount by 5.
        this.Amount -= (float)delta;
    }

    public override int DirectedValue
    {
        get
        {
            // The cast truncates toward zero, so 4.9 gives 4 and -4.9 gives -4.
            return (int)this.Amount;
        }
    }

    public override int GetValue(int evoLevel, int level)
    {
        return this.DirectedValue;
    }
}
