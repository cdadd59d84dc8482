/*
 * Card detail panel that shows one card through its shared display elements and sets up the
 * Upgrade, Use and Shop buttons. Assigning Card copies the card into detailsElements and calls
 * Refresh, which resets the panel to transparent; Update then fades it in once the card button
 * reports it is ready. Which buttons show depends on the display mode, the player's decks and the
 * card's level and evolution state. Private helpers turn a list of cards into resale rewards
 * (gems, fragments, gold, feeder cards, returned cards and crafting materials) and credit feeders
 * and materials to the player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Holds a CanvasGroup created in Awake that Update and Refresh use for the fade, so both rely on
/// Awake having run first.
/// </summary>
public class CardDetails : MonoBehaviour, IBackButtonClosable
{
    public Button dismissButton;
    public Image mask;

    public Button useButton;

    public GameObject useButtonHightlight;
    public Button upgradeButton;

    public CardDetailsSharedElements detailsElements;
    public GameObject rewardsPrefab;
    public RewardCollection rewardCollection;
    public GameObject rewardLayout;
    public Button tapToContinue;
    public Button evolveMoreButton;
    public Button toCardManagementButton;
    public Button shopButton;
    /// <summary>
    /// Invoked by Close, so whoever opens the panel decides how it is torn down.
    /// </summary>
    public Action onClose;

    private Card card;

    /// <summary>
    /// Does no cleanup of its own; if onClose is unset the call does nothing.
    /// </summary>
    public void Close()
    {
        if (this.onClose != null)
        {
            this.onClose();
        }
    }

    public Card Card
    {
        get
        {
            return this.card;
        }
        // detailsElements.Card is assigned before Refresh because Refresh calls
        // detailsElements.Refresh, which returns early while its own Card is null.
        set
        {
            this.card = value;
            this.detailsElements.Card = value;

            this.Refresh();
        }
    }

    CanvasGroup mainCanvas;

    /// <summary>
    /// Reuses a CanvasGroup already on the object and adds one only when none exists, so mainCanvas
    /// is never null afterwards.
    /// </summary>
    void Awake()
    {
        this.mainCanvas = base.gameObject.GetComponent<CanvasGroup>();
        if (this.mainCanvas == null)
        {
            this.mainCanvas = base.gameObject.AddComponent<CanvasGroup>();
        }
    }

    /// <summary>
    /// Unassigned buttons are skipped through Unity's object truth test, so each button is optional
    /// in the inspector.
    /// </summary>
    void Start()
    {
        if (upgradeButton)
        {
            upgradeButton.onClick.AddListener(() => { Upgrade(); });
        }

        if (useButton)
        {
            useButton.onClick.AddListener(() =>
            {
                // Use does nothing when no HeroManagementUI instance exists, since it needs that
                // UI's deck management to start deck editing.
                if (Singleton<HeroManagementUI>.Instance != null)
                {
                    Singleton<HeroManagementUI>.Instance.deckManagement.ActivateDeckEditing();
                }
            });
        }

        if (shopButton)
        {
            shopButton.onClick.AddListener(() =>
            {
                SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "card_details");
            });
        }
    }

    /// <summary>
    /// The fade target is 1 only once the card button is ready to display and 0 otherwise, so a
    /// card shown before its visuals load stays hidden.
    /// </summary>
    void Update()
    {
        float target_alpha = 0;
        if (detailsElements != null && detailsElements.cardButton && detailsElements.cardButton.isReadyToDisplay)
        {
            target_alpha = 1;
        }

        // Lerp by deltaTime*20 closes a fixed share of the gap each frame, e.g. about a third at
        // 60 fps (0.0167*20), so alpha approaches the target smoothly.
        this.mainCanvas.alpha = Mathf.Lerp(this.mainCanvas.alpha, target_alpha, Time.deltaTime * 20);

        // Stops the experience particles once the counted experience in detailsElements has caught
        // up with the card's real experience.
        if (this.detailsElements.experienceParticles &&
            this.detailsElements.cachedExperience == this.Card.Experience)
        {
            this.detailsElements.experienceParticles.Stop();
        }
    }

    public void Refresh()
    {
        // Starting at alpha 0 makes Update fade the panel in again after every content change.
        this.mainCanvas.alpha = 0;
        if (this.Card != null)
        {
            this.detailsElements.Refresh();

            // These four modes only display a card, so the upgrade and use actions are hidden and
            // the method returns before the deck-based checks below.
            if (this.detailsElements.mode == CardDetailsSharedElements.Mode.CardPackOpening ||
                this.detailsElements.mode == CardDetailsSharedElements.Mode.EvolutionResult ||
                this.detailsElements.mode == CardDetailsSharedElements.Mode.MaxedOut ||
                this.detailsElements.mode == CardDetailsSharedElements.Mode.CardPreview)
            {
                if (upgradeButton)
                {
                    upgradeButton.gameObject.SetActive(false);
                }

                if (useButton)
                {
                    useButton.gameObject.SetActive(false);
                }
                
                if (shopButton)
                {
                    // The shop button appears only when previewing a card.
                    shopButton.gameObject.SetActive(detailsElements.mode == CardDetailsSharedElements.Mode.CardPreview);
                }

                return;
            }

            if (upgradeButton) 
            {
                // Cards in a deck or already evolved offer the action only while they can still
                // level up or evolve further.
                if (Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(this.Card) ||
                    this.Card.EvolutionLevel > 0)
                {
                    upgradeButton.gameObject.SetActive(this.Card.CanLevelUp || !this.Card.IsMaxEvolutionLevel);
                }
                else if (Singleton<HeroManagementUI>.Instance.deckManagement.EquipableCards.Contains(this.Card))
                {
                    // Other cards qualify only if deck management lists them as equipable.
                    upgradeButton.gameObject.SetActive(true);
                }
                else
                {
                    upgradeButton.gameObject.SetActive(false);
                }

                if (upgradeButton.gameObject.activeSelf)
                {
                    // The same button is labelled Upgrade while the card can level up and Evolve
                    // otherwise, matching the branch Upgrade takes.
                    upgradeButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text =
                        this.Card.CanLevelUp ? "CM_UPGRADE".Localise() : "CM_EVOLVE".Localise();
                }
            }

            if (useButton && Singleton<HeroManagementUI>.Instance != null)
            {
                // Use is offered only for cards not yet in the deck selected in HeroManagementUI.
                if (Singleton<HeroManagementUI>.Instance.Archetype.IsCardInDeck(this.Card,
                    Singleton<HeroManagementUI>.Instance.SelectedDeck))
                {
                    useButton.gameObject.SetActive(false);
                }
                else
                {
                    useButton.gameObject.SetActive(true);
                }

            }
            
            // Outside CardPreview the shop button stays hidden.
            if (shopButton)
            {
                shopButton.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Chooses leveling when CanLevelUp is true and evolution otherwise, the same rule that sets
    /// the button label in Refresh.
    /// </summary>
    void Upgrade()
    {
        if (this.Card.CanLevelUp)
        {
            if (Singleton<HeroManagementUI>.Instance != null)
            {
                Singleton<HeroManagementUI>.Instance.OpenCardUpgrade(this.Card);
            }

            // Removes any UIPulse component from the upgrade button after the first upgrade opened
            // from it.
            var uiPulse = upgradeButton.GetComponent<UIPulse>();
            if (uiPulse != null)
            {
                Destroy(uiPulse);
            }
        }
        else
        {
            // Evolution opens its own screen and closes this details panel through deck
            // management.
            Singleton<EvolutionUI>.Instance.Open(this.Card);
            Singleton<HeroManagementUI>.Instance.deckManagement.CloseCardDetails();
        }
    }

    /// <summary>
    /// Returns gems and fragments only for untouched cards (level 0, experience 0, evolution 0);
    /// each such card adds the configured amount for its rarity index, and a type whose total is 0
    /// gets no entry.
    /// </summary>
    private Dictionary<Reward.RewardType, int> GetGemsForSale(List<Card> cards)
    {
        Dictionary<Reward.RewardType, int> gold_and_gems = new Dictionary<Reward.RewardType, int>();

        //Calculate gem reward
        int total_gems = 0;
        int total_fragments = 0;
        foreach (Card card in cards)
        {
            // The rarity index is checked only against resaleGemAmount, so resaleFragmentAmount
            // needs at least as many entries for the same lookup.
            if (card.Level == 0 && card.Experience == 0 && card.EvolutionLevel == 0 &&
                (int)card.CardRarity < SingletonConfig<CardManager>.Instance.resaleGemAmount.Count)
            {
                total_gems += SingletonConfig<CardManager>.Instance.resaleGemAmount[((int)card.CardRarity)];
                total_fragments += SingletonConfig<CardManager>.Instance.resaleFragmentAmount[((int)card.CardRarity)];
            }
        }

        if (total_gems > 0)
        {
            gold_and_gems.Add(Reward.RewardType.Gems, total_gems);
        }

        if (total_fragments > 0)
        {
            gold_and_gems.Add(Reward.RewardType.Fragments, total_fragments);
        }

        return gold_and_gems;
    }

    /// <summary>
    /// Coroutine that fills resulting_cards with the cards handed back for non-untouched cards,
    /// keyed by their resource component; it must be run with StartCoroutine because it can wait
    /// for on-demand resources.
    /// </summary>
    private IEnumerator GetResultingCards(List<Card> cards, Dictionary<Card, int> resulting_cards)
    {
        foreach (Card card in cards)
        {
            // Untouched cards are skipped here because GetGemsForSale pays for them instead.
            if (card.Level == 0 && card.Experience == 0 && card.EvolutionLevel == 0)
            {
                continue;
            }

            Card card_component = null;
            // Loaded resources are used directly; otherwise the on-demand resource is loaded and
            // the coroutine waits for it before reading its Card.
            var card_prefab = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Card>(card.Id);
            if (card_prefab != null)
            {
                card_component = card_prefab.GetComponent<Card>();
            }
            else
            {
                var on_demand_card = SingletonConfig<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(card.Id);
                yield return on_demand_card.Load(this);
                card_component = on_demand_card.GetReference().GetComponent<Card>();
            }

            if (!resulting_cards.ContainsKey(card_component))
            {
                resulting_cards[card_component] = 0;
            }

            resulting_cards[card_component]++;

            //Getting evolution starters back
            int total = 0;
            // Sums 1..EvolutionLevel and returns half of it, rounded down: evolution level 3 gives
            // 1+2+3 = 6, so 3 extra copies plus the card itself, 4 in all.
            for (int i = 0; i < card.EvolutionLevel; ++i)
            {
                total += i + 1;
            }

            resulting_cards[card_component] += total / 2;
        }
    }

    /// <summary>
    /// Converts each card's total experience into feeder cards of the same element, trying
    /// higher-rarity feeders first, and adds a scaled share of the feeding cost as gold to
    /// gold_and_gems when that dictionary is given.
    /// </summary>
    private Dictionary<FeederCard, int> GetResultingFeeders(List<Card> cards,
        Dictionary<Reward.RewardType, int> gold_and_gems)
    {
        int feed_cost = 0;

        //Get all feeders
        List<FeederCard> all_feeders = SingletonConfig<ConfigResourceManager>.Instance.GetResources<FeederCard>();

        //Feeders we want to exclude
        all_feeders.RemoveAll(x => SingletonConfig<Shop>.Instance.feederCardsToExclude.Contains(x));

        List<List<FeederCard>> feeder_cards_by_element = new List<List<FeederCard>>();

        //Sort feeders by element and rarity
        for (int i = 0; i <= 5; ++i)
        {
            var filtered = all_feeders.FindAll(x => (((int)x.Element) == i));
            filtered.Sort((x, y) => { return (int)x.rarity - (int)y.rarity; });
            feeder_cards_by_element.Add(filtered);
        }

        //Lets see how many feeders we need for each card
        Dictionary<FeederCard, int> feeder_cards_to_give = new Dictionary<FeederCard, int>();
        foreach (Card card in cards)
        {
            int total_exp = card.GetTotalExperience();
            var feeders = feeder_cards_by_element[((int)card.CardElement)];
            bool one_added = false;

            // Walks from the rarest feeder downward so the experience is covered by high-value
            // feeders first and the remainder by cheaper ones.
            for (int feederIndex = feeders.Count - 1; feederIndex >= 0; --feederIndex)
            {
                FeederCard feeder = feeders[feederIndex];

                // Number of whole feeders of this type that the experience covers, e.g. 1000
                // experience at 300 per feeder gives 3.
                int total_feeders_for_this_type = total_exp / feeder.GetExperienceFeedValue(card);

                // Only resaleXPCardPercentage percent of that count is given: 3 feeders at 50
                // percent is floor(1.5) = 1.
                int feeders_to_give =
                    (int)Mathf.Floor(total_feeders_for_this_type *
                                     SingletonConfig<CardManager>.Instance.resaleXPCardPercentage *
                                     0.01f);

                // When nothing was earned by the time the lowest-rarity feeder is reached, the
                // card still yields one feeder.
                if (feeders_to_give == 0 && feederIndex == 0 && !one_added)
                {
                    feeders_to_give = 1;
                }

                if (feeders_to_give > 0)
                {
                    // Cost and experience are reduced by the full count, not the scaled count, so
                    // 1000 experience leaves 100 for the next rarity down in the example above.
                    feed_cost += feeder.GetFeedingCost() * total_feeders_for_this_type;
                    one_added = true;

                    total_exp -= feeder.GetExperienceFeedValue(card) * total_feeders_for_this_type;

                    if (feeder_cards_to_give.ContainsKey(feeder))
                    {
                        feeder_cards_to_give[feeder] += feeders_to_give;
                    }
                    else
                    {
                        feeder_cards_to_give.Add(feeder, feeders_to_give);
                    }

                    // A rarity-0 feeder is the cheapest, so no further feeders are tried for this
                    // card once it is used.
                    if ((int)feeder.rarity == 0)
                    {
                        break;
                    }
                }

                // Skips the remaining feeders that share the current rarity, so per card at most
                // one feeder of each rarity is considered, the last one in the sorted list.
                while (feederIndex > 1 && feeders[feederIndex - 1].FeederRarity ==
                       feeders[feederIndex].FeederRarity)
                {
                    --feederIndex;
                }
            }
        }

        //Lets see how many gold does the player get
        int gold_cost = (int)Mathf.Floor((float)feed_cost *
                                         SingletonConfig<CardManager>.Instance.resaleXPCardPercentage *
                                         0.01f);

        //Calculate Gold Reward
        if (gold_cost > 0 && gold_and_gems != null)
        {
            // Uses Add, so gold_and_gems must not already hold a Gold entry or Dictionary throws.
            gold_and_gems.Add(Reward.RewardType.Gold, gold_cost);
        }

        return feeder_cards_to_give;
    }

    private Dictionary<CraftingMaterial, int> GetEvoMaterials(List<Card> cards)
    {
        Dictionary<CraftingMaterial, int> evo_materials = new Dictionary<CraftingMaterial, int>();

        return evo_materials;
    }

    /// <summary>
    /// For each card with evolution levels, every material requirement of every evolution target
    /// adds a resale share of that requirement, at least 1 per requirement.
    /// </summary>
    private Dictionary<CraftingMaterial, int> GetResultingMaterials(List<Card> cards)
    {
        Dictionary<CraftingMaterial, int> resulting_materials = new Dictionary<CraftingMaterial, int>();

        //Lets see how many materials we need for each card
        foreach (Card card in cards)
        {
            if (card.evolutionLevels.Count > 0)
            {
                var evo = this.Card.IsMaxEvolutionLevel ? card.evolutionLevels.Last() : card.evolutionLevels[this.Card.EvolutionLevel];
                foreach (var target in evo.targets)
                {
                    foreach (var material in target.materialRequirements)
                    {
                        if (!resulting_materials.ContainsKey(material.material))
                        {
                            resulting_materials[material.material] = 0;
                        }

                        int addition = 0;
                        // At maximum evolution the requirement's max is used, otherwise its min;
                        // the percentage is applied and truncated, e.g. min 7 at 50 percent gives
                        // 3.
                        if (this.Card.IsMaxEvolutionLevel)
                        {
                            addition = (int) (material.max *
                                              this.Card.GetMaterialResalePercentage() / 100.0f);
                        }
                        else
                        {
                            addition = (int) (material.min *
                                              this.Card.GetMaterialResalePercentage() / 100.0f);
                        }

                        // Max with 1 keeps a requirement whose share truncates to 0 from yielding
                        // nothing.
                        resulting_materials[material.material] += Mathf.Max(1, addition);
                    }
                }
            }
        }

        return resulting_materials;
    }

    /// <summary>
    /// Each material is recorded as a card_sale reward, added to the player's inventory, reported
    /// to quests and sent to the server as an add_crafting_materials command.
    /// </summary>
    private void AddResultingMaterials(List<Card> cards)
    {
        var resulting_materials = GetEvoMaterials(cards);

        //Add crafting materials
        foreach (CraftingMaterial material in resulting_materials.Keys)
        {
            Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward("card_sale", material,
                resulting_materials[material]);
            Singleton<Session>.Instance.Player.AddCraftingMaterials(material, resulting_materials[material]);
            SingletonConfig<QuestManager>.Instance.OnCollectCraftingMaterial(material,
                resulting_materials[material]);

            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "add_crafting_materials";
            command.args.Add("material", material.Id);
            command.args.Add("quantity", resulting_materials[material]);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(command);
            // The packet's validator accepts any response.
            packet.validate = delegate(System.Object response) { return true; };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }
    
    /// <summary>
    /// Credits the feeders from GetResultingFeeders as card_sale rewards and to the player,
    /// returning what AddFeederCard gives back for each type.
    /// </summary>
    private List<FeederCard> AddResultingFeeders(List<Card> cards)
    {
        List<FeederCard> feeders_received = new List<FeederCard>();

        //Add feeder cards
        var feeder_cards_to_give = GetResultingFeeders(cards, null);
        foreach (FeederCard feeder in feeder_cards_to_give.Keys)
        {
            
            Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward("card_sale", feeder,
                feeder_cards_to_give[feeder]);

            feeders_received.Add(Singleton<Session>.Instance.Player.AddFeederCard(feeder, true,
                feeder_cards_to_give[feeder], false));
        }
        
        return feeders_received;
    }

    private void OpenMergeScreen()
    {
    }
}
