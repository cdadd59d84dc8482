/*
 * Describes one weighted entry of a loot table, serialisable by Unity and by JSON. Its private
 * predicates are named in Inspect attributes and decide which fields the inspector shows, so each
 * option appears only when the choices before it make it relevant. The card field is read from
 * JSON through ConfigResourceConverter.
 */
using System;
using Newtonsoft.Json;
using AdvancedInspector;
using UnityEngine;

[Serializable]
public class LootTableItem
{
    public float weight;

    public LootItemType type;

    [Inspect("IsCard")]
    public bool specificCard;

    [Inspect("DisplaySpecificCard")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Card card;

    [HideInInspector]
    [Inspect("NotSpecificCard")]
    public bool specificRarity;

    [Inspect("DisplayRarity")]
    public Card.ECardRarity rarity;

    [Inspect("DisplayElementalOnly")]
    public bool elementalOnly;

    [Inspect("DisplaySpecificElement")]
    public bool specificElement;

    [Inspect("DisplayElement")]
    public Card.ECardElement element;

    [Inspect("DisplaySpecificCardType")]
    public bool specificCardType;

    [Inspect("DisplayCardType")]
    public Card.ECardType cardType;

    [Inspect("IsCard")]
    public bool arenaCard;


    /// <summary>
    /// A specific card is offered only for Card entries.
    /// </summary>
    bool IsCard()
    {
        return type == LootItemType.Card;
    }

    bool DisplaySpecificCard()
    {
        return IsCard() && specificCard;
    }

    bool NotSpecificCard()
    {
        // When a specific card is chosen, the rarity, element and card-type filters below are all
        // hidden.
        return !DisplaySpecificCard();
    }
    
    bool DisplayRarity()
    {
        return specificRarity && !DisplaySpecificCard();
    }

    bool DisplayElement()
    {
        // Element options never appear for Wildcard entries. For other types without a specific
        // card, specificElement decides whether the element picker or the elementalOnly toggle
        // shows.
        return type != LootItemType.Wildcard && specificElement && !DisplaySpecificCard();
    }

    bool DisplayElementalOnly()
    {
        return type != LootItemType.Wildcard && !specificElement && !DisplaySpecificCard();
    }

    bool DisplayCardType()
    {
        // The card-type picker shows only for Card entries that set specificCardType and have no
        // specific card.
        return type == LootItemType.Card && specificCardType && !DisplaySpecificCard();
    }

    bool DisplaySpecificCardType()
    {
        return type == LootItemType.Card && !DisplaySpecificCard();
    }

    bool DisplaySpecificElement()
    {
        // Ticking elementalOnly hides the specificElement toggle. For example, a Card entry with
        // specificCard false and elementalOnly true returns false here.
        return type != LootItemType.Wildcard && !elementalOnly && !DisplaySpecificCard();
    }
}
