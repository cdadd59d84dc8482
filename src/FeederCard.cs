using System;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;

//feeder cards can only be used as food source for other cards to level up
//these cards are also the currency for "buying" new cards
public class FeederCard : ConfigResource, ICardFeeder
{
    #region private_variable

    [JsonProperty("id")]
    private string jsonId
    { get { return Id; } }

    [JsonProperty]
    public string cardName;

    [JsonProperty]
    public Card.ECardRarity rarity;

    //amount of exp yield
    [JsonProperty]
    public int baseValue;

    //amount of gold to feed
    [JsonProperty]
    public int feedingCost;

    //element
    [JsonProperty("element")]
    [JsonConverter(typeof(StringEnumConverter))]
    public Card.ECardElement Element;

    //elemental multipliers when feeding to cards of different element
    [JsonProperty]
    public ElementalMultipliersDictionary elementalMultipliers;

    //class multipliers when feeding to cards of different class
    [JsonProperty]
    public ClassMultipliersDictionary classMultipliers;

    [System.Serializable]
    public class ElementalMultipliersDictionary : UDictionary<Card.ECardElement, float>
    {
    }

    [System.Serializable]
    public class ClassMultipliersDictionary : UDictionary<Archetype.Class, float>
    {
    }

    public OnDemandSprite onDemandSprite;

    #endregion

    #region ICardFeeder

    public string FeederName
    {
        get { return cardName; }
    }
 
    public Card.ECardElement FeederElement
    {
        get { return Element; }
    }

    public Card.ECardRarity FeederRarity
    {
        get { return rarity; }
    }

    public int GetExperienceFeedValue(Card card)
    {
        float fValue = (float)baseValue;

        //check if there are elemental multipliers available to modify the feed value
        if (elementalMultipliers.ContainsKey(card.CardElement))
            fValue *= elementalMultipliers[card.CardElement];

        //check if there are class multipliers available to boost the feed value
        if (classMultipliers.ContainsKey(card.archetypeClass))
            fValue *= classMultipliers[card.archetypeClass];

        // The result is floored, so fractional experience is dropped.
        return (int)Mathf.Floor(fValue);
    }
    #endregion
    public int GetFeedingCost()
    {
        return feedingCost;
    }

    public override string ToString()
    {
        return string.Format("{0} : {1} : {2}", rarity, Element, cardName.Localise());
    }
}
