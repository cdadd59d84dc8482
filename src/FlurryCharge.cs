/*
 * Runs a multi-hit flurry. CalculateHits rolls one hit or miss per notch of EndValue and tells a
 * DealDamage effect what fraction landed. Each OnFlurry call advances one notch, and the
 * notification to listeners reports whether that notch was a hit. Reaching full triggers the
 * effect's crit and status effect on the parent combatant. When the owner's action completes
 * early, OnActionComplete fills the rest, marks the flurry finished and terminates the damage
 * components.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System;
using UnityEngine;

[AddComponentMenu("Card/FlurryCharge")]
public class FlurryCharge : Charge
{
    [JsonProperty]
    public float chanceToHit;

    /// <summary>
    /// Set once an action completes; from then on, notifications are sent as not effective.
    /// </summary>
    private bool Finished;
    /// <summary>
    /// One entry per rolled hit, indexed by notch minus one.
    /// </summary>
    private bool[] Hits;

    public FlurryCharge() {}

    /// <summary>
    /// Finished is set before the top-up, so the remaining charge added here is reported as not
    /// effective.
    /// </summary>
    public void OnActionComplete(Combatant action_performer)
    {
        Finished = true;

        if (_Card != null &&
            action_performer != null &&
            action_performer == _Card.Owner &&
            ChargeCounter.EndValue > ChargeCounter.CurrentValue)
        {
            AddCharge(ChargeCounter.EndValue - ChargeCounter.CurrentValue);

            DealDamageBase[] flurries = GetComponents<DealDamageBase>();
            for (int i = 0; i < flurries.Length; ++i)
            {
                flurries[i].Terminate(EStatusEffectDestroyMode.Terminate);
            }
        }
    }

    public void CalculateHits(CardEffectBase effect, GameObject target)
    {
        // EndValue is rounded to get the number of rolls; for example, 4.4 gives 4.
        int enf = Mathf.RoundToInt(ChargeCounter.EndValue);
        Hits = new bool[enf];

        float owner_accuracy;
        if (effect && effect.Owner)
        {
            owner_accuracy =  effect.Owner.GetAccuracy();
        } else {
            owner_accuracy = 1.0f;
        }

        float target_agility = 0.0f;
        if (target)
        {
            Combatant target_combatant = target.GetComponent<Combatant>();
            if (target_combatant)
            {
                target_agility = target_combatant.GetAgility();
            }
        }

        int number_of_hits = 0;
        for (int i = 0; i < enf; ++i)
        {
            // A roll hits when a 0–100 draw is within chanceToHit scaled by accuracy; for example,
            // 60 with accuracy 1 hits 60% of the time. A second 0–1 draw that falls below the
            // target's agility then turns the roll into a miss.
            bool hit = UnityEngine.Random.value * 100.0f <= chanceToHit * owner_accuracy;

            if (target_agility > UnityEngine.Random.value)
            {
                hit = false;
            }

            Hits[i] = hit;

            if (Hits[i])
            {
                number_of_hits += 1;
            }
        }

        // Fraction of rolls that hit; for example, 3 of 4 gives 0.75.
        float damage_change = (float)number_of_hits / (float)enf;
        DealDamage deal_damge = effect as DealDamage;
        if (deal_damge)
        {
            deal_damge.NotifyOfDamageChange(damage_change);
        }
    }

    /// <summary>
    /// Each strike adds one notch. On the strike that fills the charge, the crit effect and status
    /// effect go to the combatant on the parent transform.
    /// </summary>
    public void OnFlurry()
    {
        AddCharge(1.0f);

        if (Value >= 1.0f)
        {
            CardEffectBase card_effect = GetComponent<CardEffectBase>();

            if (card_effect && transform.parent)
            {
                Combatant combatant = transform.parent.GetComponent<Combatant>();

                if (combatant)
                {
                    card_effect.DoCritEffect(combatant);
                    card_effect.CreateStatusEffect(combatant);
                }
            }
        }
    }

    /// <summary>
    /// Indices outside the rolled range count as misses.
    /// </summary>
    public bool IsHit(int hit_i)
    {
        if (hit_i >= 0 && hit_i < Hits.Length)
        {
            return Hits[hit_i];
        } else {
            return false;
        }
    }

    protected override void SendNotificationToCallbacks(bool effective)
    {
        // After the third strike CurrentValue is 3, so index 2 is checked.
        bool crit_effect = IsHit(Mathf.RoundToInt(ChargeCounter.CurrentValue) - 1);
        base.SendNotificationToCallbacks(!Finished && crit_effect);
    }

    public override string GetDurationTag()
    {
        return "FLURRY_DURATION";
    }
}
