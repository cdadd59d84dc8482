/*
 * Base for abilities tied to an ArchetypeAbility that remembers the last round it fired for and
 * builds level-up description text from a card's effects. Awake sets the round marker to -1, and
 * callers are expected to check HasTriggeredForRound before calling TriggerForRound. Both card
 * helpers clone the card prefab at play time, read each CardEffectBase under it and destroy the
 * clone. In the editor they read the prefab directly. A value that changes between levels shows as
 * "old <sprite=6> new", and an unchanged one shows only the new value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class ArchetypeAbilityPerformer : ConfigResource
{
    protected ArchetypeAbilityPerformer() { }
    
    public ArchetypeAbility Ability { get; set; }
    /// <summary>
    /// Set to -1 in Awake, so any round 0 or above reports as not yet triggered until
    /// TriggerForRound records it.
    /// </summary>
    private int LastRoundTriggeredFor { get; set; }

    protected override void Awake()
    {
        base.Awake();
        LastRoundTriggeredFor = -1;
    }

    public bool HasTriggeredForRound(int round)
    {
        // Uses >= rather than ==, so after round 5 is recorded, rounds 3 and 5 both return true
        // and only round 6 onward returns false.
        return LastRoundTriggeredFor >= round;
    }

    public void TriggerForRound(int round)
    {
        // Overwrites without comparing, so recording an earlier round moves the marker backward
        // and re-enables later rounds.
        LastRoundTriggeredFor = round;
    }

    public virtual void GetDescription(ref List<string> description, ref List<string> condition, int prev_level, int new_level)
    {
        // The base version adds only the object's name wrapped in triple asterisks and leaves
        // condition unchanged.
        description.Add(string.Format("***{0}***", name));
    }

    public string GetLevelUpDescription(Card card_prefab, int prev_level, int new_level)
    {
        Card card = null;
        GameObject card_go = null;
        string value = string.Empty;

        // Outside play mode card_go stays null, so the destroy step at the end is skipped and the
        // prefab itself is read.
        if (Application.isPlaying)
        {
            card_go = GameObject.Instantiate(card_prefab.gameObject);
            card = card_go.GetComponent<Card>();
        }
        else
        {
            card = card_prefab;
        }

        CardEffectBase[] effects = card.GetComponentsInChildren<CardEffectBase>();
        // The break stops after the first effect, so only the first CardEffectBase found counts,
        // and a card with no effects returns an empty string.
        for (int j = 0; j < effects.Length; j++)
        {
            string prev = effects[j].GetEffectInfoValue(-1, prev_level, false);
            string next = effects[j].GetEffectInfoValue(-1, new_level, false);
            // Example: prev "10" and next "15" give "10 <sprite=6> 15", while "15" and "15" give
            // just "15".
            value = prev != next ? string.Format("{0} <sprite=6> {1}", prev, next) : next;
            break;
        }

        if (card_go)
        {
            // Destroys the temporary clone so that each call leaves no extra object in the scene.
            Destroy(card_go);
        }

        return value;
    }

    public void GetDescription(ref List<string> description, Card card_prefab, int prev_level, int new_level)
    {
        Card card = null;
        GameObject card_go = null;

        if (Application.isPlaying)
        {
            card_go = GameObject.Instantiate(card_prefab.gameObject);
            card = card_go.GetComponent<Card>();
        }
        else
        {
            card = card_prefab;
        }

        CardEffectBase[] effects = card.GetComponentsInChildren<CardEffectBase>();
        for (int j = 0; j < effects.Length; j++)
        {
            Targeting targeting = effects[j].GetComponent<Targeting>();
            if (targeting != null)
            {
                // Self, Single and Random modes add no target line. Any other mode adds the
                // localised key formed from the upper-cased mode name, an underscore and the
                // upper-cased faction name.
                if (targeting.TargetMode != Targeting.ETargetMode.Self)
                {
                    if (targeting.TargetMode != Targeting.ETargetMode.Single && targeting.TargetMode != Targeting.ETargetMode.Random)
                    {
                        description.Add((targeting.TargetMode.ToString().ToUpper() + "_" + targeting.TargetFaction.ToString().ToUpper()).Localise());
                    }
                }
            }

            string short_description = string.Empty;
            string description_text = effects[j].GetEffectDescription(targeting, false);
            
            string value = string.Empty;
            // Effects that implement ICardLevelUp supply their own per-level text, and all others
            // fall back to GetEffectInfoValue.
            ICardLevelUp level_up = effects[j] as ICardLevelUp;
            if (level_up != null)
            {
                string prev = level_up.GetLevelValueDescription(-1, prev_level);
                string next = level_up.GetLevelValueDescription(-1, new_level);
                value = prev != next ? string.Format("{0} <sprite=6> {1}", prev, next) : next;
            }
            else
            {
                string prev = effects[j].GetEffectInfoValue(-1, prev_level, false);
                string next = effects[j].GetEffectInfoValue(-1, new_level, false);
                value = prev != next ? string.Format("{0} <sprite=6> {1}", prev, next) : next;
            }

            string duration_prev = effects[j].GetEffectDurationString(targeting, -1, prev_level, false);
            string duration_next = effects[j].GetEffectDurationString(targeting, -1, new_level, false);
            string duration = duration_prev != duration_next ? string.Format("{0} <sprite=6> {1}", duration_prev, duration_next) : duration_next;
            
            // description_text is a format string that receives value as {0}. An effect with an
            // empty description adds nothing, not even its duration, and the duration is added
            // only when it is non-empty.
            if (description_text != string.Empty)
            {
                description.Add(string.Format(description_text, value));

                if (duration != string.Empty)
                {
                    description.Add(duration);
                }
            }
        }

        if (card_go)
        {
            Destroy(card_go);
        }
    }
}
