/*
 * Describes a feeder card reward read from config, with the card reference serialised through
 * ConfigResourceConverter. GiveReward takes either the configured card or a random feeder card of
 * the given rarity that the shop does not exclude. It then records and adds that card one unit at
 * a time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using AdvancedInspector;

/// <summary>
/// A feeder card reward that can be shown in previews and given to the player,
/// either a specific feeder card or a random one of a given rarity.
/// </summary>
public class PreviewableFeederCardReward : ConfigResource
{
    [JsonProperty]
    public bool giveSpecificCard;
    [Inspect("IsNotSpecific")]
    [JsonProperty]
    public Card.ECardRarity rarity;
    [Inspect("IsSpecific")]

    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public FeederCard card;

    [JsonProperty]
    public int quantity;

    bool IsNotSpecific()
    {
        return giveSpecificCard == false;
    }

    bool IsSpecific()
    {
        return giveSpecificCard == true;
    }

    public void GiveReward(string giver)
    {
        FeederCard cardToReward = null;

        if (giveSpecificCard)
        {
            cardToReward = card;
        }
        else
        {
            // Shuffling and then taking the first card of the rarity picks a random match; if none
            // matches, cardToReward is null.
            System.Random r = new System.Random();
            List<FeederCard> validCards = ConfigResourceManager.Instance.GetResources<FeederCard>();
            validCards.RemoveAll(x => Shop.Instance.feederCardsToExclude.Contains(x));
            validCards = validCards.OrderBy(x => r.Next()).ToList();
            cardToReward = validCards.Find(x => x.rarity == rarity);
        }

        // Each unit is recorded and added separately with a quantity of one, and analytics gets
        // one call with the total.
        for (int i = 0; i < quantity; i++)
        {
            ReceivedRewardsManager.Instance.AddFeederCardReward(giver, cardToReward, 1);
            Session.Instance.Player.AddFeederCard(cardToReward, true, 1, false);
        }

        Analytics.OnGiveFeederCardReward(cardToReward, quantity, giver);
    }

    public string GetInfoString() 
    {
        if (IsSpecific())
        {
            return string.Format("{1} = {0}", quantity, card.cardName.Localise());
        }
        else
        {
            return string.Format("{1} Feeder Cards = {0}", quantity, rarity.ToString());
        }
    }
}
