/*
 * Blocks one category of cards, with Match telling whether a given card falls under OfType.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
public class PreventPlayingCard : CardEffectBase
{
    public enum CardType
    {
        Attack,
        Heal,
        Shield,
        All
    }

    [JsonProperty("ofType")]
    public CardType OfType;

    /// <summary>
    /// Attack checks only the card type, while Heal and Shield need a Defense card with the
    /// matching defense type. All accepts any card, and any other value returns false.
    /// </summary>
    public bool Match ( Card c )
    {
        switch(OfType)
        {
            case CardType.All:
                {
                    return true;
                }
            case CardType.Attack:
                {
                    return c.CardType == Card.ECardType.Attack;
                }
            case CardType.Heal:
                {
                    return c.CardType == Card.ECardType.Defense && c.DefenseType == Card.ECardDefenseType.Heal;
                }
            case CardType.Shield:
                {
                    return c.CardType == Card.ECardType.Defense && c.DefenseType == Card.ECardDefenseType.Shield;
                }
        }
        return false;
    }
}
