/*
 * Temporarily swaps a combatant's deck. On apply it discards the unplayed hand and installs an
 * override deck built from the configured cards; on finish it discards again and clears the
 * override. DiscardHand serves both paths and leaves limit-break cards and cards not in the
 * Inactive state untouched.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

[AddComponentMenu("Card/Effects/Replace Hand")]
[RequireComponent(typeof(CombatantTargeting))]
public class ReplaceHand : CardEffectLevelUpBase
{
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<Card> cards;

    public override float GetAIScore()
    {
        return 1.0f;
    }

    public override void OnApply(GameObject target)
    {
        Combatant combatant = target.GetComponent<Combatant>();
        if (combatant != null)
        {
            DiscardHand(combatant);

            // Copying the list lets talent-locked cards be removed without altering the configured
            // cards.
            List<Card> deck = new List<Card>(cards);

            // A card is dropped only when the owner has an archetype and the card's TalentLocked
            // component reports it locked for that archetype. Cards without that component stay.
            if (Owner && Owner.Archetype)
            {
                deck.RemoveAll(x =>
                    {
                        TalentLocked locked = x.GetComponent<TalentLocked>();
                        if (locked)
                        {
                            return locked.IsLocked(Owner.Archetype);
                        }
                        return false;
                    });
            }

            // Value is passed along with the deck, and SetOverrideDeck decides what it means.
            combatant.SetOverrideDeck(deck, Value);
        }
    }

    public override void OnFinished()
    {
        // The combatant is looked up on this effect's parent, not the original target; if none is
        // found, the override stays in place.
        Combatant combatant = transform.parent.GetComponent<Combatant>();
        if (combatant != null)
        {
            DiscardHand(combatant);

            combatant.SetOverrideDeck(null, 0);
        }
    }

    private void DiscardHand(Combatant combatant)
    {
        Card[] cards_in_play = combatant.GetComponentsInChildren<Card>();
        for (int i = 0; i < cards_in_play.Length; i++)
        {
            if (cards_in_play[i].LimitBreak)
            {
                continue;
            }
            if (cards_in_play[i].CurrentState != Card.ECardState.Inactive)
            {
                continue;
            }
            combatant.DiscardCard(cards_in_play[i]);
            Destroy(cards_in_play[i].gameObject);
        }
    }

    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        // Shows level plus one, so level 2 displays 3, regardless of Value.
        return (level + 1).ToString();
    }
}
