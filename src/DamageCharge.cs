/*
 * Turns damage and shield damage into charge; each of the four event handlers scales the amount by
 * its own multiplier before calling AddCharge. The card found in Start must exist and have an
 * Owner with no active limit break, or the event is ignored.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Timeline;

public class DamageCharge : Charge
{
    [JsonProperty("damageTakenMultiplier")]
    public float DamageTakenMultiplier;

    [JsonProperty("damageDealtMultiplier")]
    public float DamageDealtMultiplier;

    [JsonProperty("shieldDamageTakenMultiplier")]
    public float ShieldDamageTakenMultiplier;

    [JsonProperty("shieldDamageDealtMultiplier")]
    public float ShieldDamageDealtMultiplier;

    private Card Owner;

    public DamageCharge()
    {
    }

    /// <summary>
    /// Caches the card component; until Start runs, all damage events are ignored.
    /// </summary>
    private void Start()
    {
        Owner = GetComponent<Card>();
    }

    /// <summary>
    /// For example, damage 20 with multiplier 0.5 adds 10 before turn-speed scaling. A multiplier
    /// of 0 adds nothing but still notifies listeners.
    /// </summary>
    public void OnDamageTaken(float damage)
    {
        if(Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
        {
            AddCharge(damage * DamageTakenMultiplier);
        }
    }

    public void OnDamageDealt(float damage)
    {
        if (Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
        {
            AddCharge(damage * DamageDealtMultiplier);
        }
    }

    public void OnShieldDamageTaken(float damage)
    {
        if (Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
        {
            AddCharge(damage * ShieldDamageTakenMultiplier);
        }
    }

    public void OnShieldDamageDealt(float damage)
    {
        if (Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
        {
            AddCharge(damage * ShieldDamageDealtMultiplier);
        }
    }

    public override string GetDurationTag()
    {
        return string.Empty;
    }
}
