/*
 * Builds the preview window for a store pack when its store item is assigned. The purchase button
 * buys the item, and every cancel button destroys the window. If an OfferContentUI sits on the
 * same object, the item's content is passed to it. Otherwise the RewardContainer components on the
 * store item fill the card, feeder card, wildcard and material slots and their texts. Material
 * icons start transparent, and Update makes each one opaque once its SpriteStreamer reports the
 * sprite ready. Card slots open a details window when clicked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;


public class HeroPackContentUI : StoreItemUI
{
    public Button purchase;
    public Button[] cancelButtons;
    public List<GameObject> cardContainers;
    public List<GameObject> feederCardContainers;
    public List<GameObject> wildcardContainers;

    public TextMeshProUGUI cardsText;
    public string cardsTextTag;
    public TextMeshProUGUI feederCardsText;
    public string feederCardsTextTag;
    public TextMeshProUGUI wildcardsText;
    public string wildcardsTextTag;

    public List<Image> materialImages;
    public string materialsTextTag;

    public TextMeshProUGUI materialsText;
    public TextMeshProUGUI goldText;

    /// <summary>
    /// Streamers whose material sprites are not yet shown; each is removed once its image turns
    /// opaque, so the per-frame check ends when the list is empty.
    /// </summary>
    List<SpriteStreamer> streamers = new List<SpriteStreamer>();

    public override StoreItem StoreItem
    {
        set
        {
            base.StoreItem = value;


            purchase.onClick.AddListener(() =>
            {
                storeItem.InitiatePurchase(1, 0);
            }
            );

            foreach (var cancelButton in cancelButtons)
            {
                cancelButton.onClick.AddListener(() =>
                {
                    Destroy(gameObject);
                }
                );
            }

            // An OfferContentUI takes over all content display, so none of the slot filling below
            // runs in that case.
            if (GetComponent<OfferContentUI>() != null)
            {
                Dictionary<Card, int> cards;
                Dictionary<FeederCard, int> feederCards;
                Dictionary<CraftingMaterial, int> materials;
                Dictionary<Wildcard, int> wildcards;
                int gold;

                value.GetContent(out cards, out feederCards, out wildcards, out materials, out gold);

                GetComponent<OfferContentUI>().SetContent(cards, feederCards, wildcards, materials, gold);
            }
            else
            {
                // The store item has RewardContainers on it. Each of these RewardContainers is a reward 
                // that is shown in this preview.
                List<Card> cardRewards = new List<Card>();
                // Each container adds its card once per unit of quantity, so a container with
                // quantity 3 fills three slots with the same card.
                foreach (var rc in storeItem.GetComponents<RewardContainer>())
                {
                    if (rc.IsCard())
                    {
                        for (int i = 0; i < rc.quantity; i++)
                        {
                            cardRewards.Add(rc.card);
                        }
                    }
                }

                // Rewards beyond the number of slots are not shown; with 5 card rewards and 3
                // containers, only the first 3 appear.
                for (int i = 0; i < cardRewards.Count && i < cardContainers.Count; i++)
                {
                    // Two copies of the card go under the button: cardInstance is kept for the
                    // details window, and previewCardInstance is drawn on the button. As children
                    // of obj, both are destroyed with it.
                    GameObject obj = Instantiate(Globals.GetGlobals().cardPrefab.gameObject);
                    GameObject cardInstance = Instantiate(cardRewards[i].gameObject);
                    GameObject previewCardInstance = Instantiate(cardRewards[i].gameObject);

                    // Effect objects are switched off on both copies, so the preview only shows
                    // the cards themselves.
                    CardEffectBase[] effects = cardInstance.GetComponentsInChildren<CardEffectBase>();
                    foreach (var effect in effects)
                    {
                        effect.gameObject.SetActive(false);
                    }
                    effects = previewCardInstance.GetComponentsInChildren<CardEffectBase>();
                    foreach (var effect in effects)
                    {
                        effect.gameObject.SetActive(false);
                    }

                    // Only the button copy is maxed out; the details window gets the copy that was
                    // not changed.
                    previewCardInstance.GetComponent<Card>().SetAllMaxedOut();

                    cardInstance.transform.SetParent(obj.transform);
                    previewCardInstance.transform.SetParent(obj.transform);

                    // Passing false keeps the prefab's local layout instead of its world position,
                    // so it fits the slot.
                    obj.transform.SetParent(cardContainers[i].transform, false);
                    obj.GetComponent<CardButtonNew>().SetCard(previewCardInstance.GetComponent<Card>());
                    // Listeners from the prefab are cleared, so a click only opens the details
                    // window.
                    obj.GetComponent<Button>().onClick.RemoveAllListeners();
                    obj.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        ShowCardDetails(cardInstance.GetComponent<Card>());
                    }
                    );
                }

                if (cardsText != null)
                {
                    cardsText.text = cardsTextTag.Localise();
                }

                // Feeder cards use the same per-unit expansion as cards.
                List<FeederCard> feederCardRewards = new List<FeederCard>();
                foreach (var rc in storeItem.GetComponents<RewardContainer>())
                {
                    if (rc.IsFeederCard())
                    {
                        for (int i = 0; i < rc.quantity; i++)
                        {
                            feederCardRewards.Add(rc.feederCard);
                        }
                    }
                }

                for (int i = 0; i < feederCardRewards.Count && i < feederCardContainers.Count; i++)
                {
                    GameObject obj = Instantiate(Globals.GetGlobals().feederCardPrefab);
                    obj.GetComponent<FeederCardButton>().Card = feederCardRewards[i];
                    obj.transform.SetParent(feederCardContainers[i].transform, false);
                }

                if (feederCardsText != null)
                {
                    // The count is the full total, including feeder cards that had no free slot.
                    feederCardsText.text = string.Format(feederCardsTextTag.Localise(), feederCardRewards.Count);
                }

                // Wildcards are grouped by type, with a count each; two containers of quantities 2
                // and 3 for the same wildcard give one slot showing 5.
                Dictionary<Wildcard, int> wildcardRewards = new Dictionary<Wildcard, int>();
                foreach (var rc in storeItem.GetComponents<RewardContainer>())
                {
                    if (rc.IsWildcard())
                    {
                        for (int i = 0; i < rc.quantity; i++)
                        {
                            if (!wildcardRewards.ContainsKey(rc.wildcard))
                            {
                                wildcardRewards[rc.wildcard] = 0;
                            }

                            wildcardRewards[rc.wildcard]++;

                        }
                    }
                }

                int wildcardCounter = 0;
                // Slots follow the dictionary's key order, and the loop stops when the wildcard
                // slots run out.
                foreach (var wildcard in wildcardRewards.Keys)
                {
                    if (wildcardCounter >= wildcardContainers.Count)
                    {
                        break;
                    }

                    GameObject obj = Instantiate(Globals.GetGlobals().wildcardRewardUIPrefab);
                    obj.GetComponentInChildren<WildcardButton>().Card = wildcard;
                    obj.GetComponent<RewardUI>().SetQuantityActive(true);
                    obj.GetComponent<RewardUI>().quantity.text = wildcardRewards[wildcard].ToString();
                    obj.transform.SetParent(wildcardContainers[wildcardCounter++].transform, false);
                }

                if (wildcardsText != null)
                {
                    wildcardsText.text = wildcardsTextTag.Localise();
                }

                Dictionary<CraftingMaterial, int> materialRewards = new Dictionary<CraftingMaterial, int>();
                int totalMaterials = 0;
                foreach (var rc in storeItem.GetComponents<RewardContainer>())
                {
                    // Materials are summed by GetReward rather than by container quantity, and
                    // totalMaterials also counts materials that get no image slot.
                    if (rc.IsBasicReward() && rc.basicReward.IsCraftingMaterialReward())
                    {
                        if (!materialRewards.ContainsKey(rc.basicReward.craftingMaterial))
                        {
                            materialRewards[rc.basicReward.craftingMaterial] = 0;
                        }

                        materialRewards[rc.basicReward.craftingMaterial] += rc.basicReward.GetReward();
                        totalMaterials += rc.basicReward.GetReward();
                    }
                }

                // The counter is reused here as the index into materialImages.
                wildcardCounter = 0;
                streamers.Clear();
                foreach (var material in materialRewards.Keys)
                {
                    if (wildcardCounter >= materialImages.Count)
                    {
                        break;
                    }

                    SpriteStreamer streamer = materialImages[wildcardCounter].GetComponent<SpriteStreamer>();
                    // Alpha 0 hides the image until its streamed sprite is ready.
                    materialImages[wildcardCounter].color = new Color(materialImages[wildcardCounter].color.r, materialImages[wildcardCounter].color.g, materialImages[wildcardCounter].color.b, 0.0f);
                    if (streamer == null)
                    {
                        // Images without a SpriteStreamer get one added, so every material slot
                        // can stream its sprite.
                        streamer = materialImages[wildcardCounter].gameObject.AddComponent<SpriteStreamer>();
                    }
                    streamer.Sprite = material.onDemandUISprite;
                    streamers.Add(streamer);

                    wildcardCounter++;
                }
                // This first check reveals any sprite that is already ready, before Update starts
                // polling.
                UpdateMaterialImages();

                int totalGold = 0;
                foreach (var rc in storeItem.GetComponents<RewardContainer>())
                {
                    // Only basic rewards of type Gold count toward the gold text.
                    if (rc.IsBasicReward() && rc.basicReward.rewardType == Reward.RewardType.Gold)
                    {
                        totalGold += rc.basicReward.GetReward();
                    }
                }

                if (materialsText != null)
                {
                    materialsText.text = string.Format(materialsTextTag.Localise(), totalMaterials);
                }

                if (goldText != null)
                {
                    goldText.text = string.Format("SHOP_SPECIAL_OFFER_GOLD".Localise(), totalGold);
                }

            }
        }
    }

    /// <summary>
    /// Opens a details window for the card as a child of this preview. Its own button and its
    /// tapToContinue button both destroy it, so either one closes it.
    /// </summary>
    void ShowCardDetails(Card card)
    {
        GameObject CardDetailsWindow = Instantiate(Globals.GetGlobals().cardDetailsWindow);
        CardDetailsWindow.transform.SetParent(this.transform, false);
        CardDetailsWindow.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
        CardDetailsWindow.GetComponent<CardDetails>().Card = card;

        CardDetailsWindow.GetComponent<Button>().onClick.AddListener(() =>
        {
            Destroy(CardDetailsWindow);
        }
        );

        CardDetailsWindow.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() =>
        {
            Destroy(CardDetailsWindow);
        }
        );
    }

    /// <summary>
    /// Makes ready material images opaque and drops their streamers from the pending list. The loop
    /// walks a copy, because removing from streamers while iterating it directly would throw.
    /// </summary>
    void UpdateMaterialImages()
    {
        if (streamers.Count == 0)
        {
            return;
        }

        List<SpriteStreamer> copy = new List<SpriteStreamer>(streamers);
        foreach (var streamer in copy)
        {
            if (streamer.isReadyToDisplay)
            {
                streamer.GetComponent<Image>().color = new Color(streamer.GetComponent<Image>().color.r, streamer.GetComponent<Image>().color.g, streamer.GetComponent<Image>().color.b, 1.0f);
                streamers.Remove(streamer);
            }
        }
    }

    /// <summary>
    /// Polling waits until a store item has been assigned, since the streamers are only set up
    /// then.
    /// </summary>
    override protected void Update()
    {
        base.Update();
        if (storeItem != null)
        {
            UpdateMaterialImages();
        }
    }
}
