/*
 * Describes a card reward loaded from config. The chosen card is stored as an id under the JSON
 * name "card" and resolved back to a Card on load, possibly later through an on-demand load.
 * GiveReward adds the card to the player's collection and records it once for each unit of
 * quantity.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using AdvancedInspector;

/// <summary>
/// A card reward that can be shown in previews and given to the player,
/// either a specific card or a random shop card of a given rarity.
/// </summary>
public class PreviewableCardReward : ConfigResource
{
    [JsonProperty]
    public bool giveSpecificCard;

    [JsonProperty]
    [Inspect("IsNotSpecific")]
    public Card.ECardRarity rarity;

    [Inspect("IsSpecific")]
    public Card card;
    /// <summary>
    /// Serialised in place of the card reference, and written from card.Id just before export.
    /// </summary>
    [JsonProperty("card")]
    string cardId;

    [JsonProperty]
    public int quantity;

    /// <summary>
    /// Inspector visibility condition used by the rarity field; IsSpecific plays the same role for
    /// card.
    /// </summary>
    bool IsNotSpecific()
    {
        return giveSpecificCard == false;
    }

    bool IsSpecific()
    {
        return giveSpecificCard == true;
    }

    public override void OnBeforeExportConfig()
    {
        if (card != null)
        {
            cardId = card.Id;
        }

        base.OnBeforeExportConfig();
    }

    public override void LoadConfig(string s)
    {
        base.LoadConfig(s);
        if (string.IsNullOrEmpty(cardId) == false)
        {
            // If the card is not among the loaded resources, it is fetched on demand, and card
            // stays null until that coroutine finishes.
            card = ConfigResourceManager.Instance.GetResource<Card>(cardId);

            if (card == null)
            {
                OnDemandConfigResource OCR = ConfigResourceManager.Instance.GetOnDemandResource<Card>(cardId);
                if (OCR != null)
                {
                    StartCoroutine(LoadAndSetCard(OCR));
                }
            }
        }
    }

    IEnumerator LoadAndSetCard(OnDemandConfigResource ocr)
    {
        yield return ocr.Load(this);

        card = ocr.GetReference().GetComponent<Card>();
    }
    
    public void GiveReward(string giver)
    {
        Card cardToReward = null;

        if (giveSpecificCard)
        {
            cardToReward = card;
        }
        else
        {
            // Shuffling the shop-available hero deck cards and taking the first of the wanted
            // rarity picks a random match; with no match cardToReward stays null and nothing is
            // given.
            System.Random r = new System.Random();
            List<Card> validCards = CardManager.Instance.HeroDeckCards.FindAll(x => x.availableInShop == true).OrderBy(x => r.Next()).ToList();
            cardToReward = validCards.Find(x => x.CardRarity == rarity);
        }

        if (cardToReward != null)
        {
            // The card is added and recorded once per unit, while analytics gets one call with the
            // total quantity.
            for (int i = 0; i < quantity; i++)
            {
                Session.Instance.Player.AddCardToCollection(cardToReward, false);
                ReceivedRewardsManager.Instance.AddCardReward(giver, cardToReward);
            }
            Analytics.OnGiveCardReward(cardToReward, quantity, giver);
        }
    }

    /// <summary>
    /// The title comes first, so a quantity of 3 reads as the localised title followed by "= 3".
    /// </summary>
    public string GetInfoString() 
    {
        if (IsSpecific())
        {
            if (card)
                return string.Format("{1} = {0}", quantity, card.Title.Localise());
            else
                return "Reward card not set!";
        }
        else
        {
            return string.Format("{1} Cards = {0}", quantity, rarity.ToString());
        }
    }
}
