/*
 * Runs a wildcard crafting screen whose panels follow the state names of a StateMachine on the
 * same GameObject: Inactive, WCSelection, CraftingOverview and CardsSelection. The player picks a
 * wildcard rarity, sees the requirement and the cards chosen so far, then picks cards and
 * wildcards one rarity step lower until the required count is reached. Picks are kept as per-id
 * counts in selectedCards, each bounded by the matching entry in allCards, with numCardsSelected
 * as the running total. Button handlers send events to the state machine, and
 * OnStateMachineStateChange rebuilds whichever panel is being entered. Crafting checks the
 * player's currency, resolves the picks into concrete cards, hands them to the Crafting config and
 * then shows a rewards pop-up.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Overrides Persistent to return false, and sets up a panel only when the state machine reports
/// entering the matching state.
/// </summary>
public class CraftingUI : Singleton<CraftingUI>
{
    public GameObject ui;
    public GameObject WCSelection;
    public GameObject CraftingOverview;
    public GameObject CardsSelection;
    public Button backButton;
    public Button shopButton;
    public GameObject OwnedWCList;
    public GameObject OwnedWCPrefab;
    public GameObject UncommonOverviewLayout;
    public GameObject RareOverviewLayout;
    public GameObject SuperRareOverviewLayout;
    public Transform WCOverviewPosition;
    public TextMeshProUGUI OverviewText;
    public Button SelectCardsButton;
    public Button CraftingButton;
    public Image BaseCurrencyIcon;
    public TextMeshProUGUI BaseCostText;
    public GameObject ExtraCurrencyGO;
    public Image ExtraCurrencyIcon;
    public TextMeshProUGUI ExtraCostText;
    public TextMeshProUGUI CardsSelectionText;
    public Transform WCCardsSelectionPosition;
    public Transform CardsSelectedList;
    public Transform CardsList;
    public ScrollRect CardsScrollRect;
    public Scrollbar CardsScrollbar;
    public Button ReadyButton;
    public GameObject cardProxyPrefab;
    public Sprite SelectedImage;
    public Sprite NotSelectedImage;
    public GameObject rewardsPopUpPrefab;

    /// <summary>
    /// Looked up for the selected rarity in SetUpCraftingOverview and set to null by
    /// SetUpWCSelection, so only the overview and selection states may read it.
    /// </summary>
    Crafting.RarityRequirement craftingRequirement;
    /// <summary>
    /// Select and Unselect change this and selectedCards together, so it stays equal to the sum of
    /// selectedCards values and never goes past numCardsRequired.
    /// </summary>
    int numCardsSelected = 0;
    Wildcard SelectedWildcard = null;
    /// <summary>
    /// Maps an id to how many copies of it are picked; the key is either a card's Content.Id or a
    /// player wildcard's Id.
    /// </summary>
    Dictionary<string, int> selectedCards = new Dictionary<string, int>();
    /// <summary>
    /// Maps the same ids to the most copies that may be picked: the owned-and-usable count for a
    /// card, the number of owned wildcards for the wildcard entry.
    /// </summary>
    Dictionary<string, int> allCards = new Dictionary<string, int>();
    /// <summary>
    /// Pairs each panel with a visibility predicate; its Update runs every frame and again on each
    /// state change.
    /// </summary>
    ActivationController activation = new ActivationController();

    StateMachine _SM;
    public StateMachine SM { get { return _SM; } }

    protected override void Awake()
    {
        base.Awake();

        // Fetched here rather than in Start so the SM property is usable before the first frame.
        _SM = GetComponent<StateMachine>();
    }

    protected override bool Persistent
    {
        get
        {
            return false;
        }
    }
    
    private void Start()
    {
        // The root stays shown only while the machine is not Inactive and neither the shop nor the
        // gold conversion window is open on top of it.
        activation.Add(ui, () => { 
            if (_SM.CurrentState == "Inactive")
            {
                // Being turned off
                return false;
            }

            // Turn off if there's something else on top
            if (Singleton<ShopUI>.Instance != null && SingletonConfig<Shop>.Instance.SM.CurrentState == "ShopOpen")
            {
                return false;
            }

            if (SingletonConfig<GoldConversion>.Instance != null && SingletonConfig<GoldConversion>.Instance.IsOpen())
            {
                return false;
            }
            
            return true;
        }, false);
        // Each sub-panel's predicate matches one state name, so at most one of the three is shown
        // at a time.
        activation.Add(WCSelection, () => { return _SM.CurrentState == "WCSelection"; }, false);
        activation.Add(CraftingOverview, () => { return _SM.CurrentState == "CraftingOverview"; }, false);
        activation.Add(CardsSelection, () => { return _SM.CurrentState == "CardsSelection"; }, false);

        // Listeners are cleared before adding so each button fires only the handler set here.
        backButton.onClick.RemoveAllListeners();
        // On the first screen Back closes the whole UI via Deactivate; on the later screens it
        // steps back one state.
        backButton.onClick.AddListener(() => {
            if (_SM.CurrentState == "WCSelection")
            {
                _SM.SendEvent("Deactivate");
            }
            else
            {
                _SM.SendEvent("Back");
            }

        });
        shopButton.onClick.RemoveAllListeners();
        shopButton.onClick.AddListener(() =>
        {
            // While the shop is open the root predicate above hides this UI.
            SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "crafting");
            
        });
        ReadyButton.onClick.RemoveAllListeners();
        // Ready returns to the overview; UpdateCraftingStatus only enables it once all picks are
        // made.
        ReadyButton.onClick.AddListener(() => { _SM.SendEvent("Back"); });

        CraftingButton.onClick.RemoveAllListeners();
        CraftingButton.onClick.AddListener(() => { CraftWildcard(); });

        // Collection data is refreshed here and again on each entry to CardsSelection.
        if (Singleton<CardManagement>.Instance)
        {
            Singleton<CardManagement>.Instance.RefreshCollectionData();
        }
    }

    public void Activate()
    {
        _SM.SendEvent("Activate");
    }

    public bool IsActive()
    {
        return _SM.CurrentState != "Inactive";
    }

    private void Update()
    {
        activation.Update();

        // Update currency values
        if (_SM.CurrentState == "CraftingOverview")
        {
            // Shared by the base and extra checks; it stays 0 if the currency is neither Gold nor
            // Gems.
            int playerValue = 0;

            switch (craftingRequirement.baseCurrency)
            {
                case Globals.ECurrency.Gold:
                    playerValue = Singleton<Session>.Instance.Player.Gold;
                    break;

                case Globals.ECurrency.Gems:
                    playerValue = Singleton<Session>.Instance.Player.Gems;
                    break;
            }

            // Red is used only when the picks are complete but the player is short. Example: Gold
            // 300, baseCost 500, 3 of 3 picked gives red 500; with 2 of 3 picked it stays plain.
            if (playerValue < craftingRequirement.baseCost && numCardsSelected == craftingRequirement.numCardsRequired)
            {
                // Color the text to let the playuer know there's not enough currency
                BaseCostText.text = string.Format("<color=#ff0000>{0}</color>", craftingRequirement.baseCost);
            }
            else
            {
                BaseCostText.text = string.Format("{0}", craftingRequirement.baseCost);
            }

            // The extra cost text is refreshed only when positive; SetUpCraftingOverview hides its
            // whole group otherwise.
            if (craftingRequirement.extraCost > 0)
            {
                switch (craftingRequirement.extraCurrency)
                {
                    case Globals.ECurrency.Gold:
                        playerValue = Singleton<Session>.Instance.Player.Gold;
                        break;

                    case Globals.ECurrency.Gems:
                        playerValue = Singleton<Session>.Instance.Player.Gems;
                        break;
                }

                if (playerValue < craftingRequirement.extraCost && numCardsSelected == craftingRequirement.numCardsRequired)
                {
                    // Color the text to let the playuer know there's not enough currency
                    ExtraCostText.text = string.Format("<color=#ff0000>{0}</color>", craftingRequirement.extraCost);
                }
                else
                {
                    ExtraCostText.text = string.Format("{0}", craftingRequirement.extraCost);
                }
            }
        }
        else if (_SM.CurrentState == "CardsSelection")
        {
            // Activate/deactivate the scrollbar depending on the size of the cards list
            float width = LayoutUtility.GetPreferredWidth(CardsList.transform as RectTransform);

            CardsScrollbar.gameObject.SetActive(width > CardsScrollRect.GetComponent<RectTransform>().rect.width);
        }
    }

    /// <summary>
    /// Activation is updated before the set-up so the panel predicates see the new state in this
    /// frame instead of the next Update.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        if (change.To == "WCSelection")
        {
            SetUpWCSelection();
        }
        else if (change.To == "CraftingOverview")
        {
            SetUpCraftingOverview();
        }
        else if (change.To == "CardsSelection")
        {
            // Request updated versions of the player cards
            if (Singleton<CardManagement>.Instance)
            {
                // Refreshed before the set-up so the counts from GetNumOwnedAndUsable match the
                // current collection.
                Singleton<CardManagement>.Instance.RefreshCollectionData();
            }

            SetUpCardsSelection();
        }
    }

    /// <summary>
    /// Rebuilds one entry per configured wildcard rarity and then resets every piece of selection
    /// state, so each visit to this screen starts a new crafting choice.
    /// </summary>
    void SetUpWCSelection()
    {
        // Clear out any existing prefabs
        foreach (Transform child in OwnedWCList.transform)
        {
            Destroy(child.gameObject);
        }


        List<Wildcard> wcs = SingletonConfig<ConfigResourceManager>.Instance.GetResources<Wildcard>();
        // Orders entries by ascending rarity.
        wcs.Sort((x, y) => { return x.rarity < y.rarity ? -1 : 1; });
        foreach (Wildcard card in wcs)
        {
            GameObject OWCGO = Instantiate(OwnedWCPrefab);
            OWCGO.transform.SetParent(OwnedWCList.transform, false);
            Wildcard card_copy = card;

            // Get the owned amount of this wildcard from the player
            List<Wildcard> owned_wc_cards = Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.rarity == card.rarity);

            OwnedWC ownedWC = OWCGO.GetComponent<OwnedWC>();
            ownedWC.numOwnedCards = owned_wc_cards.Count;
            ownedWC.card = card;
            ownedWC.Setup();
            
            ownedWC.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
            ownedWC.GetComponentInChildren<Button>().onClick.AddListener(delegate ()
            {
                // The choice is stored for every rarity, but a Common wildcard only shows an alert
                // and never sends WCSelected, so the overview is never entered for it.
                SelectedWildcard = card_copy;

                // Trigger a message pop up on common wc
                if(card_copy.rarity == Card.ECardRarity.Common)
                {
                    Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("CRAFTING_COMMON_WC_ALERT"), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic) });
                }
                else
                {
                    _SM.SendEvent("WCSelected");
                }
            });
        }

        // Reset after the list is built; craftingRequirement stays null until the overview sets
        // it.
        SelectedWildcard = null;
        craftingRequirement = null;
        numCardsSelected = 0;
        selectedCards.Clear();
        allCards.Clear();
    }

    /// <summary>
    /// Builds the overview for SelectedWildcard: picks the grid for its rarity, loads the
    /// requirement, shows the wildcard preview and explanation text, fills grid slots with the
    /// resolved picks, and sets the currency icons and the crafting button state.
    /// </summary>
    void SetUpCraftingOverview()
    {
        if (SelectedWildcard == null)
        {
            return;
        }

        GameObject layout = null;

        // The grid layout depends on the wildcard rarity
        switch (SelectedWildcard.rarity)
        {
            case Card.ECardRarity.Uncommon:
                UncommonOverviewLayout.SetActive(true);
                RareOverviewLayout.SetActive(false);
                SuperRareOverviewLayout.SetActive(false);
                layout = UncommonOverviewLayout;
                break;
            case Card.ECardRarity.Rare:
                UncommonOverviewLayout.SetActive(false);
                RareOverviewLayout.SetActive(true);
                SuperRareOverviewLayout.SetActive(false);
                layout = RareOverviewLayout;
                break;
            case Card.ECardRarity.SSRare:
            case Card.ECardRarity.SuperRare:
                UncommonOverviewLayout.SetActive(false);
                RareOverviewLayout.SetActive(false);
                SuperRareOverviewLayout.SetActive(true);
                layout = SuperRareOverviewLayout;
                break;
        }

        craftingRequirement = SingletonConfig<Crafting>.Instance.GetRequirement(SelectedWildcard.rarity);

        SetUpWildcardPreview(WCOverviewPosition);



        string wcRarityString = StringExtension.Localise(string.Format("CARD_RARITY_{0}", SelectedWildcard.rarity.ToString().ToUpper()));
        // The second rarity name is the one enum step below the wildcard, the tier of cards that
        // are consumed.
        string cardTierString = StringExtension.Localise(string.Format("CARD_RARITY_{0}", ((Card.ECardRarity)(SelectedWildcard.rarity - 1)).ToString().ToUpper()));

        OverviewText.text = string.Format(StringExtension.Localise("CRAFTING_WC_EXPLAIN"), craftingRequirement.numCardsRequired, cardTierString, wcRarityString);

        // Now display the cards to be used
        List<Card> used_cards = new List<Card>();
        List<Wildcard> used_wcs = new List<Wildcard>();

        // Resolves the per-id counts into concrete cards and wildcards, the same way CraftWildcard
        // does.
        GetCardsUsed(used_cards, used_wcs);

        int usedWCIndex = 0;
        int usedCardIndex = 0;

        // Each child of the layout is one slot: wildcards fill the first slots, then cards, and
        // leftover slots stay empty. Example: 2 wildcards, 1 card and 4 slots gives wildcard,
        // wildcard, card, empty.
        foreach (Transform grid in layout.transform)
        {
            foreach (Transform child in grid)
            {
                Destroy(child.gameObject);
            }

            if (usedWCIndex < used_wcs.Count)
            {
                Wildcard card = used_wcs[usedWCIndex];

                GameObject rewardGO = Instantiate(SingletonConfig<Globals>.Instance.wildcardRewardUIPrefab);
                // Scaled down to fit the overview grid slots.
                rewardGO.transform.localScale = new Vector3(0.65f, 0.65f, 1.0f);
                rewardGO.transform.SetParent(grid, false);
                rewardGO.GetComponentInChildren<WildcardButton>().Card = card;
                rewardGO.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                rewardGO.GetComponentInChildren<Button>().onClick.AddListener(() => {
                    ShowWildCardDetails(card);
                });

                // Disable amount text
                RewardUI reward = rewardGO.GetComponent<RewardUI>();
                if (reward)
                {
                    reward.SetQuantityActive(false);
                }

                usedWCIndex++;
            }
            else if (usedCardIndex < used_cards.Count)
            {
                Card card = used_cards[usedCardIndex];

                GameObject rewardGO = Instantiate(SingletonConfig<Globals>.Instance.cardRewardUIPrefab);
                rewardGO.transform.localScale = new Vector3(0.65f, 0.65f, 1.0f);
                rewardGO.transform.SetParent(grid, false);
                rewardGO.GetComponentInChildren<CardButtonNew>().SetCard(card);
                rewardGO.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
                rewardGO.GetComponentInChildren<Button>().onClick.AddListener(() => {
                    ShowCardDetails(card);
                });

                // Disable amount text
                RewardUI reward = rewardGO.GetComponent<RewardUI>();
                if(reward)
                {
                    reward.SetQuantityActive(false);
                }

                usedCardIndex++;
            }
        }

        // Extra components of this screen
        SelectCardsButton.onClick.RemoveAllListeners();
        SelectCardsButton.onClick.AddListener(() => { _SM.SendEvent("SelectCards"); });

        // Any currency other than Gems gets the Gold icon; the enum value indexes
        // rewardSmallIcons.
        Reward.RewardType tempType = (craftingRequirement.baseCurrency == Globals.ECurrency.Gems) ? Reward.RewardType.Gems : Reward.RewardType.Gold;
        BaseCurrencyIcon.sprite = SingletonConfig<Globals>.Instance.rewardSmallIcons[(int)tempType];

        if(craftingRequirement.extraCost > 0)
        {
            ExtraCurrencyGO.SetActive(true);
            tempType = (craftingRequirement.extraCurrency == Globals.ECurrency.Gems) ? Reward.RewardType.Gems : Reward.RewardType.Gold;
            ExtraCurrencyIcon.sprite = SingletonConfig<Globals>.Instance.rewardSmallIcons[(int)tempType];

        }
        else
        {
            ExtraCurrencyGO.SetActive(false);
        }

        // Only enable the crafting button when all required cards are selected
        if(numCardsSelected == craftingRequirement.numCardsRequired)
        {
            CraftingButton.enabled = true;
            CraftingButton.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
        }
        else
        {
            CraftingButton.enabled = false;
            CraftingButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
        }
    }

    /// <summary>
    /// Rebuilds the pick list: one shared widget for all owned wildcards one rarity lower, then
    /// lazily filled proxies for each craftable card of that rarity, restoring picked state from
    /// selectedCards.
    /// </summary>
    void SetUpCardsSelection()
    {
        // Clear out any existing prefabs

        foreach (Transform child in CardsList)
        {
            Destroy(child.gameObject);
        }
        
        // Each wildcard gets its own widget
        // This way we can select amongst the same wildcard card type
        List<Wildcard> wcs = Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.rarity == (SelectedWildcard.rarity - 1));

        if (wcs.Count > 0)
        {
            GameObject wcGo = Instantiate(SingletonConfig<Globals>.Instance.wildcardRewardUIPrefab);
            WildcardButton wc = wcGo.GetComponentInChildren<WildcardButton>();
            wc.Card = wcs[0];
            wcGo.transform.SetParent(CardsList, false);

            // Disable amount text
            RewardUI reward = wcGo.GetComponent<RewardUI>();
            if (reward)
            {
                reward.SetQuantityActive(false);
            }

            // The count shows only when more than one is owned: plain total with none picked,
            // otherwise picked/total, e.g. 1/3.
            wc.amountLeft.SetActive(wcs.Count > 1);
            TextMeshProUGUI amountText = wc.amountLeft.GetComponentInChildren<TextMeshProUGUI>(true);
            if(amountText != null && wcs.Count > 1)
            {
                if (selectedCards.ContainsKey(wcs[0].Id) && selectedCards[wcs[0].Id] > 0)
                {
                    amountText.text = string.Format("{0}/{1}", selectedCards[wcs[0].Id], wcs.Count);
                }
                else
                {
                    amountText.text = string.Format("{0}",wcs.Count);
                }
            }
            

            wc.GetComponent<Button>().onClick.RemoveAllListeners();
            wc.GetComponent<Button>().onClick.AddListener(() => { Select(wcGo); });

            // Remove is only offered once at least one copy is picked.
            wc.removeButton.gameObject.SetActive(selectedCards.ContainsKey(wcs[0].Id) && selectedCards[wcs[0].Id] > 0);
            wc.removeButton.onClick.RemoveAllListeners();
            wc.removeButton.onClick.AddListener(() => { Unselect(wcGo); });

            // Deactivate tick image if nothing is selected
            wc.selected.SetActive(selectedCards.ContainsKey(wc.Card.Id) && selectedCards[wc.Card.Id] > 0);

            // Desaturate if all the cards are selected
            if (selectedCards.ContainsKey(wcs[0].Id) && selectedCards[wcs[0].Id] >= allCards[wcs[0].Id])
            {
                wc.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
            }
            else
            {
                wc.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
            }

            // The wildcard limit is the number of owned wildcards of that rarity.
            allCards[wcs[0].Id] = wcs.Count;
        }

        // Now we add the rest of cards of the required type
        List<Card> cards = Singleton<CardManagement>.Instance.GetCardsForCrafting((Card.ECardRarity)(SelectedWildcard.rarity - 1));

        foreach (Card card in cards)
        {
            // The pick limit per card is how many copies the player owns and may use.
            allCards[card.Id] = Singleton<CardManagement>.Instance.GetNumOwnedAndUsable(card);

            GameObject proxy = Instantiate(cardProxyPrefab);
            proxy.GetComponent<CardButtonProxy>().ParentRectTransform = CardsList.GetComponent<RectTransform>();
            proxy.transform.SetParent(CardsList, false);

            proxy.GetComponent<CardButtonProxy>().Content = card;
            // The proxy's button is only configured when it becomes visible, through
            // OnButtonVisible.
            proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () => { OnButtonVisible(proxy); };
        }

        // Scroll position is reset to the start of the list.
        CardsScrollRect.horizontalNormalizedPosition = 0.0f;

        SetUpWildcardPreview(WCCardsSelectionPosition);

        string wcRarityString = StringExtension.Localise(string.Format("CARD_RARITY_{0}", SelectedWildcard.rarity.ToString().ToUpper()));

        CardsSelectionText.text = string.Format(StringExtension.Localise("CRAFTING_SELECT_CARDS"), wcRarityString);

        UpdateCraftingStatus();
    }

    /// <summary>
    /// Replaces whatever is under parent with a wildcard widget for SelectedWildcard, with its
    /// quantity text hidden.
    /// </summary>
    void SetUpWildcardPreview(Transform parent)
    {
        foreach (Transform child in parent)
        {
            Destroy(child.gameObject);
        }

        GameObject rewardGO = Instantiate(SingletonConfig<Globals>.Instance.wildcardRewardUIPrefab);
        rewardGO.GetComponentInChildren<WildcardButton>().Card = SelectedWildcard;
        rewardGO.transform.SetParent(parent, false);

        // Disable amount text
        RewardUI reward = rewardGO.GetComponent<RewardUI>();
        if (reward)
        {
            reward.SetQuantityActive(false);
        }
    }

    // Update the tick icons at the bottom
    void UpdateCraftingStatus()
    {
        int i = 0;

        foreach (Transform child in CardsSelectedList)
        {
            if (i < numCardsSelected)
            {
                child.gameObject.SetActive(true);

                Image icon = child.GetComponent<Image>();
                if (icon)
                {
                    icon.sprite = SelectedImage;
                }
            }
            else if (i < craftingRequirement.numCardsRequired)
            {
                child.gameObject.SetActive(true);

                Image icon = child.GetComponent<Image>();
                if (icon)
                {
                    icon.sprite = NotSelectedImage;
                }
            }
            else
            {
                child.gameObject.SetActive(false);
            }

            i++;
        }

        // Enable/disable the ready button
        if (numCardsSelected == craftingRequirement.numCardsRequired)
        {
            ReadyButton.enabled = true;
            ReadyButton.GetComponent<UIDesaturate>().SetDesaturation(0.0f);

            if (ReadyButton.gameObject.GetComponent<UIPulse>() == null)
            {
                ReadyButton.gameObject.AddComponent<UIPulse>();
            }
        }
        else
        {
            ReadyButton.enabled = false;
            ReadyButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
            Destroy(ReadyButton.gameObject.GetComponent<UIPulse>());
        }
    }

    /// <summary>
    /// Configures a card proxy once it is visible, restoring tick and greyed state from
    /// selectedCards so reused or scrolled-in buttons match the current picks.
    /// </summary>
    void OnButtonVisible(GameObject proxy)
    {
        CardButtonProxy button = proxy.GetComponent<CardButtonProxy>();

        if (button.Content == null) { return; }

        CardButtonNew cardButton = proxy.GetComponentInChildren<CardButtonNew>();
        cardButton.SetCard(button.Content);
        cardButton.levelAndXP.SetActive(true);

        int totalNum = allCards[button.Content.Id];

        // Set up so the card button default state is up to date
        cardButton.selected.SetActive(selectedCards.ContainsKey(button.Content.Id) && selectedCards[button.Content.Id] > 0);

        // Greyed once every usable copy is picked.
        if (selectedCards.ContainsKey(button.Content.Id) && selectedCards[button.Content.Id] >= allCards[button.Content.Id])
        {
            cardButton.Desaturate = true;
        }
        else
        {
            cardButton.Desaturate = false;
        }

        Button b = cardButton.GetComponent<Button>();

        if (b != null)
        {
            b.interactable = true;
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() => { Select(proxy); });
        }
        
    }

    /// <summary>
    /// Adds one pick for the widget's id, ignoring the click when the total is already complete or
    /// that id has reached its allCards limit. Example: limit 2 with 2 picked leaves everything
    /// unchanged.
    /// </summary>
    void Select(GameObject go)
    {
        if (numCardsSelected == craftingRequirement.numCardsRequired)
        {
            return;
        }

        string id;

        // Card proxies carry a CardButtonProxy; the wildcard widget is recognised by its absence.
        if (go.GetComponent<CardButtonProxy>() != null)
        {
            id = go.GetComponent<CardButtonProxy>().Content.Id;
        }
        else
        {
            id = go.GetComponentInChildren<WildcardButton>().Card.Id;
        }

        // Initialise the count
        if (!selectedCards.ContainsKey(id))
        {
            // Starts the count at zero so the limit check and the increment below can read it.
            selectedCards[id] = 0;
        }

        if (selectedCards[id] >= allCards[id])
        {
            return;
        }

        selectedCards[id]++;
        numCardsSelected++;

        OnSelectionUpdated(go);
    }

    /// <summary>
    /// Removes one pick for the widget's id; it returns without change when nothing is picked, so
    /// counts never go below zero. The wildcard widget's remove button calls it.
    /// </summary>
    void Unselect(GameObject go)
    {
        string id;

        if (go.GetComponent<CardButtonProxy>() != null)
        {
            id = go.GetComponent<CardButtonProxy>().Content.Id;
        }
        else
        {
            id = go.GetComponentInChildren<WildcardButton>().Card.Id;
        }

        if (!selectedCards.ContainsKey(id) || selectedCards[id] == 0)
        {
            return;
        }

        selectedCards[id]--;
        numCardsSelected--;

        OnSelectionUpdated(go);
    }

    /// <summary>
    /// Refreshes only the widget that changed, either a card proxy or the wildcard widget, and then
    /// the tick slots and Ready button.
    /// </summary>
    void OnSelectionUpdated(GameObject go)
    {
        if (go.GetComponent<CardButtonProxy>())
        {
            CardButtonProxy proxy = go.GetComponent<CardButtonProxy>();
            CardButtonNew cardButton = go.GetComponentInChildren<CardButtonNew>();

            // Deactivate tick image if nothing is selected
            cardButton.selected.SetActive(selectedCards.ContainsKey(proxy.Content.Id) && selectedCards[proxy.Content.Id] > 0);

            if (selectedCards.ContainsKey(proxy.Content.Id) && selectedCards[proxy.Content.Id] >= allCards[proxy.Content.Id])
            {
                cardButton.Desaturate = true;
            }
            else
            {
                cardButton.Desaturate = false;
            }

            
        }
        else
        {
            WildcardButton wc = go.GetComponentInChildren<WildcardButton>();

            TextMeshProUGUI amountText = wc.amountLeft.GetComponentInChildren<TextMeshProUGUI>(true);
            if (selectedCards.ContainsKey(wc.Card.Id) && selectedCards[wc.Card.Id] > 0)
            {
                amountText.text = string.Format("{0}/{1}", selectedCards[wc.Card.Id], allCards[wc.Card.Id]);
            }
            else
            {
                amountText.text = string.Format("{0}", allCards[wc.Card.Id]);

            }


            wc.removeButton.gameObject.SetActive(selectedCards.ContainsKey(wc.Card.Id) && selectedCards[wc.Card.Id] > 0);

            // Deactivate tick image if nothing is selected
            wc.selected.SetActive(selectedCards.ContainsKey(wc.Card.Id) && selectedCards[wc.Card.Id] > 0);

            if (selectedCards.ContainsKey(wc.Card.Id) && selectedCards[wc.Card.Id] >= allCards[wc.Card.Id])
            {
                wc.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
            }
            else
            {
                wc.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
            }
        }

        UpdateCraftingStatus();
    }

    // Works out which cards and wildcards are the ones to use on the crafting
    void GetCardsUsed(List<Card> cards, List<Wildcard> wildcards)
    {
        HashSet<string> generated_ids = new HashSet<string>();

        foreach (KeyValuePair<string, int> selectedCard in selectedCards)
        {
            int index = Singleton<Session>.Instance.Player.Wildcards.FindIndex(x => x.Id == selectedCard.Key);

            // Wildcards first
            if (index > -1)
            {
                for (int i = 0; i < selectedCard.Value; i++)
                {
                    wildcards.Add(Singleton<Session>.Instance.Player.Wildcards[index]);
                }
            }
            else
            {
                for(int i = 0; i < selectedCard.Value; i++)
                {
                    // Go through all possible cards of this type until we find one that hasn't
                    // been used already
                    Card card = Singleton<CardManagement>.Instance.GetCardForCrafting(selectedCard.Key, generated_ids);
                    if(card)
                    {
                        cards.Add(card);
                        generated_ids.Add(card.PersistenceId);
                    }
                    else
                    {
                        Debug.LogError("Crafting - Couldn't find more cards with config id: " + selectedCard.Key);
                    }

                }
            }
        }
    }

    /// <summary>
    /// Checks the base cost and then any extra cost against the player's currency; on a shortfall
    /// it offers a yes/no box whose yes opens gold conversion or the gem shop; otherwise it
    /// resolves the picks and crafts, with the pop-up shown from the completion callback.
    /// </summary>
    void CraftWildcard()
    {
        // Check there's enough currencies and present them if not
        bool trade_possible = true;
        string message = string.Empty;
        System.Action yesAction = null;

        switch (craftingRequirement.baseCurrency)
        {
            case Globals.ECurrency.Gold:
                if (Singleton<Session>.Instance.Player.Gold < craftingRequirement.baseCost)
                {
                    trade_possible = false;
                    message = StringExtension.Localise("NOT_ENOUGH_GOLD_USE_CONVERSION");
                    yesAction = delegate() {
                        SingletonConfig<GoldConversion>.Instance.Open();
                    };
                }
                break;

            case Globals.ECurrency.Gems:
                if (Singleton<Session>.Instance.Player.Gems < craftingRequirement.baseCost)
                {
                    trade_possible = false;
                    message = StringExtension.Localise("NOT_ENOUGH_GEMS_USE_SHOP");
                    yesAction = delegate () {
                        SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "crafting");
                    };
                }
                break;
        }

        // A Gems shortfall here replaces the base message; a Gold shortfall only applies when the
        // base check passed.
        if (craftingRequirement.extraCost > 0)
        {
            switch (craftingRequirement.extraCurrency)
            {
                case Globals.ECurrency.Gold:
                    if (Singleton<Session>.Instance.Player.Gold < craftingRequirement.extraCost && trade_possible)
                    {
                        trade_possible = false;
                        message = StringExtension.Localise("NOT_ENOUGH_GOLD_USE_CONVERSION");
                        yesAction = delegate () {
                            SingletonConfig<GoldConversion>.Instance.Open();
                        };
                    }
                    break;

                case Globals.ECurrency.Gems:
                    if (Singleton<Session>.Instance.Player.Gems < craftingRequirement.extraCost)
                    {
                        trade_possible = false;
                        message = StringExtension.Localise("NOT_ENOUGH_GEMS_USE_SHOP");
                        yesAction = delegate () {
                            SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "crafting");
                        };
                    }
                    break;
            }
        }

        // A message box to handle the case where there's not enough currency for crafting is presented
        // if crafting is not possible
        if(!trade_possible)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(message, false, new List<MessageBox.ButtonData>() {
                new MessageBox.ButtonDataAction(StringExtension.Localise("FE_YES"), (o) => {
                        yesAction();
                    }, MessageBox.ButtonData.ButtonType.Generic),
                new MessageBox.ButtonData(StringExtension.Localise("FE_NO"), MessageBox.ButtonData.ButtonType.Cancel)
            });

        }
        else
        {
            List<Card> used_cards = new List<Card>();
            List<Wildcard> used_wcs = new List<Wildcard>();

            GetCardsUsed(used_cards, used_wcs);

            // The resolved total must equal the requirement, as a failed lookup in GetCardsUsed
            // can leave it short.
            if(used_cards.Count+used_wcs.Count == craftingRequirement.numCardsRequired)
            {
                SingletonConfig<Crafting>.Instance.CraftWildcard(SelectedWildcard, used_cards, used_wcs, () => {
                    // Display crafting related rewards popup
                    ShowRewardsPopUp();
                });
            }
            else
            {
                Debug.LogError("Trying to craft a wildcard when not all cards required have been selected");
            }

        }
    }

    /// <summary>
    /// Steps back one state, shows the rewards pop-up under the root UI built from the crafting
    /// reward category, and then clears that category in ReceivedRewardsManager.
    /// </summary>
    void ShowRewardsPopUp()
    {
        // Back on to the crafting overview to free ui
        _SM.SendEvent("Back");

        // Reward received pop up
        GameObject rewards_ui_go = Instantiate(rewardsPopUpPrefab);
        RewardsReceivedUI rewards_ui_comp = rewards_ui_go.GetComponent<RewardsReceivedUI>();

        if (rewards_ui_comp)
        {
            rewards_ui_comp.transform.SetParent(ui.transform, false);

            // Generate rewards UI with stored crafting rewards
            rewards_ui_comp.GenerateUI(SingletonConfig<Crafting>.Instance.rewardCategory);
            // The pop-up destroys itself when dismissed.
            rewards_ui_comp.SetupDismissButtons(delegate ()
            {
                Destroy(rewards_ui_go);
            });
        }
        // Clear rewards stored on the received rewards manager
        Singleton<ReceivedRewardsManager>.Instance.Clear(SingletonConfig<Crafting>.Instance.rewardCategory);

    }

    /// <summary>
    /// Opens the card details window under this object in CardPackOpening mode; a tap on it, its
    /// continue button, or its onClose callback, which is registered with ButtonInputManager, each
    /// destroy it.
    /// </summary>
    void ShowCardDetails(Card card)
    {
        GameObject cardDetailsGO = Instantiate(Globals.GetGlobals().cardDetailsWindow);
        cardDetailsGO.transform.SetParent(transform, false);

        cardDetailsGO.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
        cardDetailsGO.GetComponent<CardDetails>().Card = card;

        cardDetailsGO.GetComponent<Button>().onClick.AddListener(delegate () { Destroy(cardDetailsGO); });
        cardDetailsGO.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(delegate () { Destroy(cardDetailsGO); });
        Singleton<ButtonInputManager>.Instance.AddUIToClose(cardDetailsGO.GetComponent<CardDetails>());

        cardDetailsGO.GetComponent<CardDetails>().onClose = delegate () {
            Destroy(cardDetailsGO);
        };
    }

    /// <summary>
    /// Opens the wildcard details window under this object; a tap on it or its continue button
    /// destroys it.
    /// </summary>
    void ShowWildCardDetails(Wildcard card)
    {
        GameObject cardDetailsGO = Instantiate(SingletonConfig<Globals>.Instance.wildcardDetailsWindow);
        cardDetailsGO.transform.SetParent(transform, false);

        cardDetailsGO.GetComponent<WildCardDetails>().Card = card;

        cardDetailsGO.GetComponent<Button>().onClick.AddListener(delegate () { Destroy(cardDetailsGO); });
        cardDetailsGO.GetComponent<WildCardDetails>().tapToContinue.onClick.AddListener(delegate () { Destroy(cardDetailsGO); });
    }
}
