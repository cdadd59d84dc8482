/*
 * Drives the hero deck-management screen: it shows the selected archetype's deck as small card
 * buttons and pages through every card that archetype can equip. It reacts to a StateMachine whose
 * states are "Inactive", "Active", "DeckEditing" and "WildcardFusion", and
 * OnStateMachineStateChange switches highlights, panels and onboarding events when the state
 * changes. RefreshDeck must run before paging works, because it fills allCardsArchetype, which
 * GetCardsCurrentPage and GetNumPages read. Swaps go through SwapCards, which asks the player
 * session to swap and then patches the existing buttons in place rather than rebuilding the grids.
 * The open details window in cardDetails doubles as the flag that a card is selected.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;
using System;
using Onboarding;
using Random = UnityEngine.Random;

public class DeckManagementUI : MonoBehaviour
{
    public GridLayoutGroup cardsInDeckLayout;
    public GridLayoutGroup cardCollectionLayout;
    public GameObject cardEntryPrefab;
    /// <summary>
    /// Rows and columns of the collection grid; their product is the page size used by paging, page
    /// lookup and the number of slots created per page.
    /// </summary>
    public int numRows;
    public int numColumns;

    public Button leftArrowButton;
    public Button rightArrowButton;

    public Transform cardDetailsPosition;
    public Transform cardDragContainer;

    public GameObject deckHighlight;
    /// <summary>
    /// Zero-based index of the collection page on screen.
    /// </summary>
    private int currentPage;
    private Archetype archetype;
    private int selectedDeck;
    /// <summary>
    /// Every card the archetype can equip, sorted by rarity; null until RefreshDeck runs, and
    /// GetNumPages returns 0 while it is null.
    /// </summary>
    private List<Card> allCardsArchetype;

    public GameObject fusionPanel;
    public Button craftWCButton;
    public GameObject wildcardsContainer;
    public GameObject ownedWildcardPrefab;

    public TextMeshProUGUI collectionText;
    public Image collectionBanner;
    public Image deckBanner;

    private StateMachine _SM;
    /// <summary>
    /// The open card details window, or null; ActivateDeckEditing and OnTapCardDeck treat a
    /// non-null value as a card being selected.
    /// </summary>
    private GameObject cardDetails;
    /// <summary>
    /// Collection button whose details are open, used as the swap partner when a deck card is
    /// tapped in DeckEditing; CloseCardDetails clears it.
    /// </summary>
    private CardButtonNew selectedCardButton;
    public bool CardWasDragged {get; set;}
    public List<Card> EquipableCards {get; set;}

    /// <summary>
    /// Ties the fusion panel's visibility to the WildcardFusion state; it is re-evaluated every
    /// frame and on each state change.
    /// </summary>
    private ActivationController activation = new ActivationController();

    public StateMachine SM {
        get { return _SM; }
    }

    /// <summary>
    /// The state machine and list are set here so they exist before any Start or external call uses
    /// them.
    /// </summary>
    private void Awake() {
        _SM = GetComponent<StateMachine>();
        EquipableCards = new List<Card>();
    }

	// Use this for initialization
	void Start () {
        // The fusion panel is shown only while the state machine is in WildcardFusion.
        activation.Add(fusionPanel, () => _SM.CurrentState == "WildcardFusion");

        currentPage = 0;
        leftArrowButton.onClick.RemoveAllListeners();
        leftArrowButton.onClick.AddListener(delegate() { GoToPreviousPage(); });
        rightArrowButton.onClick.RemoveAllListeners();
        rightArrowButton.onClick.AddListener(delegate() { GoToNextPage(); });

        craftWCButton.onClick.RemoveAllListeners();
        // Opens the crafting UI for the Uncommon wildcard, only if a MaterialCraftingUI instance
        // exists.
        craftWCButton.onClick.AddListener(() => {
            if (Singleton<MaterialCraftingUI>.Instance)
            {
                Wildcard wc = SingletonConfig<CardManager>.Instance.GetWildcard(Card.ECardRarity.Uncommon);
                Singleton<MaterialCraftingUI>.Instance.Initialise(wc);
            }
        });
    }

    /// <summary>
    /// Does nothing in Active; from any other state it sends "Back" and also closes the crafting UI
    /// if it is open.
    /// </summary>
    public void Back()
    {
        if (_SM.CurrentState != "Active")
        {
            _SM.SendEvent("Back");
            if (Singleton<MaterialCraftingUI>.Instance && Singleton<MaterialCraftingUI>.Instance.IsOpen())
            {
                Singleton<MaterialCraftingUI>.Instance.Close();
            }
        }
    }

    public bool IsActive()
    {
        return _SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Entering DeckEditing needs an open details window, because the DeckEditing branch of
    /// OnStateMachineStateChange reads components from cardDetails.
    /// </summary>
    public void ActivateDeckEditing()
    {
        if (cardDetails != null)
        {
            _SM.SendEvent("EditDeck");
        }
    }

    public void ActivateWildcardFusion()
    {
        _SM.SendEvent("OpenWildcardFusion");
    }

    void Update()
    {
        activation.Update();
    }

    /// <summary>
    /// activation.Update runs first so the fusion panel matches the new state before the
    /// branch-specific work.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change) {
        activation.Update();

        // On return to Active the collection data is rebuilt; leaving DeckEditing also closes the
        // details window, re-enables the hero deck buttons and reports the end of editing to
        // onboarding, while any other source state reports that card management opened.
        if (change.To == "Active") {
            RefreshCollectionData();
            deckHighlight.SetActive(false);
            if (change.From == "DeckEditing") {
                if (cardDetails != null) {
                    CloseCardDetails();
                }
                Singleton<HeroManagementUI>.Instance.EnableCardDeckButtons(true);
                SingletonConfig<OnboardingManager>.Instance.SendEvent("FinishDeckEditing");
            }
            else
            {
                SingletonConfig<OnboardingManager>.Instance.SendEvent("OpenCardManagement");
            }
        } else if (change.To == "DeckEditing") {
            deckHighlight.SetActive(true);
            CardDetails card_details = cardDetails.GetComponent<CardDetails>();
            card_details.detailsElements.mode = CardDetailsSharedElements.Mode.CardPreview;
            card_details.dismissButton.enabled = false;
            card_details.mask.enabled = false;
            card_details.useButtonHightlight.SetActive(true);
            card_details.useButton.enabled = false;
            Singleton<HeroManagementUI>.Instance.EnableCardDeckButtons(false);
            SingletonConfig<OnboardingManager>.Instance.SendEvent("DeckEditing");
        } else if (change.To == "WildcardFusion") {
            deckHighlight.SetActive(false);
            EnableFusionHighlight(true);
            RefreshWildcards();
            GoToCurrentPage();
        }

        // Leaving fusion removes the deck highlights and redraws the page so collection entries
        // lose their fusion markers; this runs in addition to any branch above.
        if (change.From == "WildcardFusion") {
            EnableFusionHighlight(false);
            GoToCurrentPage();
        }
    }

    /// <summary>
    /// Wildcards are redrawn only in WildcardFusion, since the wildcard container is only relevant
    /// there.
    /// </summary>
    public void RefreshUI() {
        RefreshDeck();
        GoToCurrentPage();
        if (_SM.CurrentState == "WildcardFusion")
        {
            RefreshWildcards();
        }
    }

    // Refreshes the cards in deck to reflect the ones in the player's deck
    public void RefreshDeck() {
        // Get the deck to show
        archetype = Singleton<HeroManagementUI>.Instance.Archetype;
        // The archetype and deck index are copied from HeroManagementUI and reused by paging,
        // swapping and highlighting until the next refresh.
        selectedDeck = Singleton<HeroManagementUI>.Instance.SelectedDeck;

        // Refresh deck UI
        foreach (Transform child in cardsInDeckLayout.transform) {
            Destroy(child.gameObject);
        }

        // An out-of-range deck index logs an error and returns after the old buttons are already
        // destroyed, so the deck area stays empty and allCardsArchetype keeps its previous value;
        // the message shows the index as a 1-based number.
        if (Singleton<HeroManagementUI>.Instance.SelectedDeck >= archetype.Decks.Count) {
            Debug.LogError("Archetype " + archetype.archetypeName.Localise() + " doesn't define deck number " + (selectedDeck + 1));
            return;
        }

        foreach (Card card in archetype.Decks[selectedDeck]) {
            GameObject card_button_go = Instantiate(Singleton<HeroManagementUI>.Instance.cardButtonSmallPrefab);
            CardButtonSmall card_button = card_button_go.GetComponent<CardButtonSmall>();
            card_button.SetCard(card);
            card_button_go.transform.SetParent(cardsInDeckLayout.transform, false);
            // Each listener is bound to its own card and button so a tap reports the card it was
            // built for.
            Card card_copy = card;
            card_button_go.GetComponent<Button>().onClick.RemoveAllListeners();
            card_button_go.GetComponent<Button>().onClick.AddListener((() => {
                OnTapCardDeck(card_copy, card_button_go);
            }));
            
            // In fusion, a deck card is highlighted when the player owns at least one wildcard of
            // the card's rarity and the card's perks are not maxed out.
            if (_SM.CurrentState == "WildcardFusion")
            {
                int numWCs = Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.rarity == card.CardRarity).Count;
                card_button.EnableHighlight(numWCs > 0 && !SingletonConfig<CardFusion>.Instance.CardPerksMaxedOut(card));
            }
            else
            {
                card_button.EnableHighlight(false);
            }
        }

        // Refresh collection UI - even though this will be reset ie number of cards owned, to keep it nice if we change decks we can see relevant cards
        allCardsArchetype = GetAllCardsForArchetype(archetype);

        // The banner comes from the archetype's first element, so the archetype must list at least
        // one element.
        Sprite banner = SingletonConfig<CardManager>.Instance.ElementSprites[(int)archetype.elements[0]].SubBanner;
        collectionBanner.sprite = banner;
        deckBanner.sprite = banner;

        // The count shows owned cards the archetype can equip against the total equipable for it,
        // for example "12 of 40".
        int numOwned = Singleton<Session>.Instance.Player.Collection.FindAll(x => archetype.CanEquip(x)).Count;
        collectionText.text = string.Format("HERO_MANAGEMENT_NUMBER_CARDS_OWNED".Localise(), numOwned, allCardsArchetype.Count);

        GoToCurrentPage();
    }

    

    /// <summary>
    /// In fusion, a tap opens the fusion UI unless perks are maxed; in DeckEditing with a window
    /// open it swaps with the selected collection card; otherwise it opens the card's details.
    /// </summary>
    private void OnTapCardDeck(Card card, GameObject card_button) {
        if (_SM.CurrentState == "WildcardFusion") {
            if (!SingletonConfig<CardFusion>.Instance.CardPerksMaxedOut(card)) {
                Wildcard wc = SingletonConfig<CardManager>.Instance.GetWildcard(card.CardRarity);
                Singleton<CardFusionUI>.Instance.OpenFusionUI(card, wc);
            }
        } else if (_SM.CurrentState == "DeckEditing" && cardDetails != null) { // Trying to swap card with another card
            SwapCards(selectedCardButton.gameObject, card_button);
        } else {
            ShowCardDetails(card);
        }
    }

    /// <summary>
    /// Only stores the page; the grid is redrawn by the next GoToCurrentPage call.
    /// </summary>
    public void SetCurrentPage(int page) {
        currentPage = page;
    }

    // Cycle through the pages of the card collection
    private void GoToPreviousPage() {
        // Stops at page 0 so the index never goes negative.
        currentPage--;
        if (currentPage < 0) {
            currentPage = 0;
        }
        GoToCurrentPage();
    }

    private void GoToNextPage() {
        currentPage++;
        if (currentPage > GetNumPages()) {
            currentPage = currentPage;
        }
        GoToCurrentPage();
    }

    /// <summary>
    /// Rebuilds the whole page: every slot is destroyed and numRows * numColumns entries are
    /// created, with slots past the last card left empty.
    /// </summary>
    public void GoToCurrentPage() {
        // Refresh UI
        foreach (Transform child in cardCollectionLayout.transform) {
            Destroy(child.gameObject);
        }

        List<Card> cards_page = GetCardsCurrentPage();

        for (int i = 0; i<numRows * numColumns; i++) {
            GameObject card_entry_go = GameObject.Instantiate(cardEntryPrefab);
            
            card_entry_go.transform.SetParent(cardCollectionLayout.transform, false);
            CardCollectionEntryUI card_entry = card_entry_go.GetComponent<CardCollectionEntryUI>();

            if (i < cards_page.Count) {
                // Owned copies are matched by Id, so the entry shows the player's instance with
                // its level and XP rather than the catalog card.
                int index = Singleton<Session>.Instance.Player.Collection.FindIndex(x => x.Id == cards_page[i].Id);
                bool card_owned = index > -1;

                CardDetailsSharedElements.Mode mode;

                Card card = null;
                if (card_owned) {
                    card = Singleton<Session>.Instance.Player.Collection[index];
                } else {
                    // Cards not owned are shown with a fresh copy of the catalog card whose effect
                    // children are switched off; the copy is parented under the button further
                    // down so it is destroyed with it.
                    GameObject go = GameObject.Instantiate(cards_page[i].gameObject);
                    card = go.GetComponent<Card>();
                    CardEffectBase[] effects = go.GetComponentsInChildren<CardEffectBase>();
                    foreach (CardEffectBase effect in effects) {
                        effect.gameObject.SetActive(false);
                    }
                }

                GameObject card_button_go = GameObject.Instantiate(SingletonConfig<Globals>.Instance.cardPrefab);
                CardButtonNew card_button = card_button_go.GetComponent<CardButtonNew>();
                card_button.DontShowHeroIcon = true;
                card_button.SetCard(card);
                card_button.levelAndXP.SetActive(true);
                card_button_go.GetComponent<Button>().onClick.RemoveAllListeners();
                card_button_go.transform.SetParent(card_entry.cardPosition, false);

                if (card_owned) {
                    mode = CardDetailsSharedElements.Mode.CardManagement;
                    // Drag and drop is configured only for owned cards; unowned ones stay
                    // desaturated preview entries.
                    CardButtonNewDrag drag_script = card_button_go.GetComponent<CardButtonNewDrag>();
                    if (_SM.CurrentState == "WildcardFusion")
                    {
                        int numWCs = Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.rarity == card.CardRarity).Count;
                        card_entry.EnableFusionHighlight(numWCs > 0 && !SingletonConfig<CardFusion>.Instance.CardPerksMaxedOut(card));
                        card_entry.EnablePerksMaxed(SingletonConfig<CardFusion>.Instance.CardPerksMaxedOut(card));
                    }
                    else if (archetype.IsCardInDeck(card, selectedDeck))
                    {
                        card_entry.EnableHighlight(true);
                        if (drag_script != null) {
                            drag_script.enabled = false;
                        }
                    }
                    else {
                        // Other owned cards get a drag script wired to SwapCards, enabled only
                        // after the "CardDragInDeckManagement" onboarding step is done.
                        if (drag_script == null) {
                            drag_script = card_button_go.AddComponent<CardButtonNewDrag>();
                        }
                        drag_script.DropAction = SwapCards;
                        drag_script.enabled = SingletonConfig<OnboardingManager>.Instance.HasCompleted("CardDragInDeckManagement");
                    }
                } else {
                    card_button_go.GetComponent<CardButtonNew>().Desaturate = true;
                    card.transform.SetParent(card_button_go.transform, false);
                    mode = CardDetailsSharedElements.Mode.CardPreview;
                }

                // The mode captured here decides what a click does: CardManagement for owned
                // cards, CardPreview for unowned ones.
                card_button_go.GetComponent<Button>().onClick.AddListener((() => {
                    SelectCard(card_button_go.GetComponent<CardButtonNew>(), mode);
                }));
            }
        }

        // The arrows are greyed and disabled at the ends; with 3 pages the left arrow is off on
        // page 0 and the right arrow is off on page 2.
        UIDesaturate leftDesat = leftArrowButton.GetComponent<UIDesaturate>();
        leftDesat.SetDesaturation(currentPage == 0 ? 1.0f : 0.0f);
        leftArrowButton.enabled = currentPage > 0;
        UIDesaturate rightDesat = rightArrowButton.GetComponent<UIDesaturate>();
        rightDesat.SetDesaturation(currentPage == GetNumPages() - 1 ? 1.0f : 0.0f);
        rightArrowButton.enabled = currentPage < GetNumPages() - 1;
    }

    /// <summary>
    /// Filters the hero deck cards to those the archetype can equip and orders them by rarity,
    /// lower rarity values first.
    /// </summary>
    public List<Card> GetAllCardsForArchetype(Archetype archetype) {
        List<Card> all_cards = SingletonConfig<CardManager>.Instance.HeroDeckCards;
        List<Card> archetype_cards = all_cards.FindAll(x => archetype.CanEquip(x));
        archetype_cards.Sort(delegate(Card x, Card y) {
            if (x.CardRarity != y.CardRarity) {
                return x.CardRarity - y.CardRarity;
            } else {
                return archetype_cards.IndexOf(x) - archetype_cards.IndexOf(y);
            }
        });

        return archetype_cards;
    }

    // Retrieve the cards shown on the current page
    public List<Card> GetCardsCurrentPage() {
        List<Card> cards_page = new List<Card>();

        // An out-of-range page or missing card list gives an empty page rather than an exception
        // from GetRange.
        if (allCardsArchetype == null || currentPage < 0 || currentPage >= GetNumPages()) {
            return cards_page;
        }

        int total_cards_before = numRows * numColumns * currentPage;
        int cards_page_size = numRows * numColumns;
        // The last page may be short; with 2 rows, 4 columns and 19 cards, page 2 starts at 16 and
        // takes 3 cards.
        int cards_range = allCardsArchetype.Count - total_cards_before >= cards_page_size ? cards_page_size : allCardsArchetype.Count - total_cards_before;

        return allCardsArchetype.GetRange(total_cards_before, cards_range);
    }

    public int GetNumPages() {
        if (allCardsArchetype == null) {
            return 0;
        }
        // Rounds up so a partial last page counts; 19 cards with a page size of 8 give ceil(2.375)
        // = 3 pages.
        return (int)Math.Ceiling(allCardsArchetype.Count / (double)(numRows * numColumns));
    }

    /// <summary>
    /// Searches only the buttons built for the current page, so it returns null when the card is on
    /// another page or not on screen.
    /// </summary>
    private CardButtonNew GetCardButtonOnCurrentPage(Card card) {
        foreach (Transform child in cardCollectionLayout.transform) {
            CardButtonNew value = child.GetComponentInChildren<CardButtonNew>();
            if (value != null && value.Card.Equals(card)) {
                return value;
            }
        }
        return null;
    }

    public void ShowCardDetails(Card card, CardDetailsSharedElements.Mode mode = CardDetailsSharedElements.Mode.CardManagement) {        
        // A new window is created on each call and stored in cardDetails.
        cardDetails = Instantiate(SingletonConfig<Globals>.Instance.cardDetailsWindow);
        cardDetails.transform.SetParent(cardDetailsPosition, false);
        CardDetails cardDetailsScript = cardDetails.GetComponent<CardDetails>();
        cardDetailsScript.detailsElements.mode = mode;
        cardDetailsScript.Card = card;

        // Closing by the dismiss button or the shared close input is wired only after the
        // "CanCloseCardDetails" onboarding step is complete; before that the window stays open.
        if (SingletonConfig<OnboardingManager>.Instance.HasCompleted("CanCloseCardDetails"))
        {
            cardDetailsScript.dismissButton.onClick.AddListener(() =>
            {
                CloseCardDetails();
            });
            Singleton<ButtonInputManager>.Instance.AddUIToClose(cardDetailsScript);
            cardDetailsScript.onClose = delegate ()
            {
                CloseCardDetails();
            };
        }

        SingletonConfig<OnboardingManager>.Instance.SendEvent("CardDetails");
    }

    /// <summary>
    /// Destroys the window and clears both selection fields, which ends the swap path in
    /// OnTapCardDeck.
    /// </summary>
    public void CloseCardDetails() {
        Destroy(cardDetails);
        cardDetails = null;
        selectedCardButton = null;
    }

    // Swap a deck card with a collection card
    public void SwapCards(GameObject dragged, GameObject dropped_on) {
        // Returns without changes when no archetype is loaded or the deck index is outside the
        // archetype's decks.
        if (archetype == null || selectedDeck >= archetype.Decks.Count) {
            return;
        }
        Debug.Log("Trying to swap " + dragged + " and " + dropped_on);

        List<Card> deck_cards = archetype.Decks[selectedDeck];
        CardButtonSmall deck_button;
        CardButtonNew collection_button;
        // Works in both drag directions: whichever object carries CardButtonSmall is the deck side
        // and the other is the collection side.
        if (dropped_on.GetComponent<CardButtonSmall>() != null) {
            deck_button = dropped_on.GetComponent<CardButtonSmall>();
            collection_button = dragged.GetComponent<CardButtonNew>();
        } else {
            deck_button = dragged.GetComponent<CardButtonSmall>();
            collection_button = dropped_on.GetComponent<CardButtonNew>();
        }

        Card deck_card = deck_button.Card;
        Card collection_card = collection_button.Card;

        // Legendary cards cannot be placed in the deck below the configured archetype level; a
        // message box is queued and nothing is swapped.
        if (collection_card.IsLegendary() && archetype.Level < SingletonConfig<CardManager>.Instance.archetypeLevelToEquipLegendary)
        {
            string msg = string.Format("SSR_HERO_LEVEL".Localise(), SingletonConfig<CardManager>.Instance.archetypeLevelToEquipLegendary + 1);
            Singleton<MessageBoxManager>.Instance.Enqueue(msg, true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
            return;
        }

        Card card_dropped = dropped_on.GetComponent<CardButtonNew>() != null ? dropped_on.GetComponent<CardButtonNew>().Card : dropped_on.GetComponent<CardButtonSmall>().Card;
        Card card_dragged = dragged.GetComponent<CardButtonNew>() != null ? dragged.GetComponent<CardButtonNew>().Card : dragged.GetComponent<CardButtonSmall>().Card;

        CardDetailsSharedElements.Mode mode = CardDetailsSharedElements.Mode.CardManagement;

        // The session performs the swap and reports success; the buttons are patched only when it
        // returns true, so a refused swap leaves the UI as it was.
        if (Singleton<Session>.Instance.Player.SwapCards(archetype, card_dropped, card_dragged, selectedDeck)) {
            Debug.Log("Swapping " + dragged + " and " + dropped_on);
            
            // Update deck card button to hold the new (collection's) card
            deck_button.SetCard(collection_card);
            deck_button.GetComponent<Button>().onClick.RemoveAllListeners();
            deck_button.GetComponent<Button>().onClick.AddListener((() => {
                OnTapCardDeck(collection_card, deck_button.gameObject);
            }));

            // Update collection card button to hold our original deck card and make it drag-and-[click]droppable
            CardButtonNew dropped_on_collection_button = GetCardButtonOnCurrentPage(card_dropped);

            if (dropped_on_collection_button != null) {
                CardCollectionEntryUI card_entry = dropped_on_collection_button.GetComponentInParent<CardCollectionEntryUI>();
                if (card_entry) {
                    card_entry.EnableHighlight(false);
                }

                CardButtonNewDrag drag_script = dropped_on_collection_button.GetComponent<CardButtonNewDrag>();
                
                if (drag_script == null) {
                    drag_script = dropped_on_collection_button.gameObject.AddComponent<CardButtonNewDrag>();
                }
                drag_script.DropAction = SwapCards;
                drag_script.enabled = SingletonConfig<OnboardingManager>.Instance.HasCompleted("CardDragInDeckManagement");

                dropped_on_collection_button.GetComponent<Button>().onClick.RemoveAllListeners();
                dropped_on_collection_button.GetComponent<Button>().onClick.AddListener((() => {
                    SelectCard(dropped_on_collection_button, mode);
                }));
            }

            // The entry of the card that went into the deck is highlighted and its drag is
            // disabled, matching how GoToCurrentPage draws cards already in the deck.
            CardCollectionEntryUI collection_card_entry = collection_button.GetComponentInParent<CardCollectionEntryUI>();
            if (collection_card_entry) {
                collection_card_entry.EnableHighlight(true);
            }

            // Remove drag-and-[click]drop from collection button
            CardButtonNewDrag collection_drag_script = collection_button.GetComponent<CardButtonNewDrag>();
            if (collection_drag_script != null) {
                collection_drag_script.enabled = false;
            }

            // Return to main deck editing screen
            if (_SM.CurrentState == "DeckEditing")
            {
                _SM.SendEvent("Back");
            }
            else
            {
                SingletonConfig<OnboardingManager>.Instance.SendEvent("FinishDeckEditing");
            }
        }
    }

    /// <summary>
    /// When CardWasDragged is set, the click that ends a drag is ignored; the flag is reset to
    /// false in every case so the next click counts.
    /// </summary>
    public void SelectCard(CardButtonNew card_button, CardDetailsSharedElements.Mode mode = CardDetailsSharedElements.Mode.CardManagement) {
        if (!CardWasDragged) {
            if (_SM.CurrentState == "WildcardFusion") {
                // In fusion only owned cards, which use CardManagement mode, can open the fusion
                // UI, and only when their perks are not maxed out.
                if (mode == CardDetailsSharedElements.Mode.CardManagement) {
                    Card card = card_button.Card;
                    if (!SingletonConfig<CardFusion>.Instance.CardPerksMaxedOut(card)) {
                        Wildcard wc = SingletonConfig<CardManager>.Instance.GetWildcard(card.CardRarity);
                        Singleton<CardFusionUI>.Instance.OpenFusionUI(card, wc);
                    }
                }
            } else {
                selectedCardButton = card_button;
                ShowCardDetails(card_button.Card, mode);
                if (Singleton<SoundManager>.Instance)
                {
                    Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
                }
            }
        }
        CardWasDragged = false;
    }

    /// <summary>
    /// Highlights a deck card only when enabled is true, the state is WildcardFusion, the player
    /// owns a wildcard of that rarity and the card's perks are not maxed; every other case clears
    /// the highlight.
    /// </summary>
    public void EnableFusionHighlight(bool enabled) {
        CardButtonSmall[] card_buttons = cardsInDeckLayout.GetComponentsInChildren<CardButtonSmall>();
        for (int i=0; i < card_buttons.Length; i++) {
            CardButtonSmall card_button = card_buttons[i];
            if (enabled && _SM.CurrentState == "WildcardFusion") {
                int numWCs = Singleton<Session>.Instance.Player.Wildcards.FindAll(x => x.rarity == card_button.Card.CardRarity).Count;
                card_button.EnableHighlight(numWCs > 0 && !SingletonConfig<CardFusion>.Instance.CardPerksMaxedOut(card_button.Card));
            }
            else
            {
                card_button.EnableHighlight(false);
            }
        }
    }

    public void RefreshWildcards() {
        foreach (Transform child in wildcardsContainer.transform) {
            Destroy(child.gameObject);
        }

        List<Wildcard> wildcards = SingletonConfig<CardManager>.Instance.Wildcards;
        // RemoveAll and Sort run on the list returned by CardManager.Wildcards, so wildcards above
        // SuperRare are dropped from that shared list on every refresh.
        wildcards.RemoveAll(x => x.rarity > Card.ECardRarity.SuperRare);
        // The comparator puts higher rarities first.
        wildcards.Sort(delegate (Wildcard x, Wildcard y) {
            return x.rarity > y.rarity ? -1 : 1;
        });
        for (int i=0; i<wildcards.Count; i++) {
            Wildcard wildcard = wildcards[i];
            GameObject mat_go = Instantiate(ownedWildcardPrefab);
            mat_go.transform.SetParent(wildcardsContainer.transform, false);
            MaterialForCraftingUI mat = mat_go.GetComponent<MaterialForCraftingUI>();
            mat.Initialise(wildcard, false);
            mat.arrow.SetActive(false);
            // Listeners are removed so the wildcard icons are display only.
            mat.button.onClick.RemoveAllListeners();
        }
    }

    /// <summary>
    /// Rebuilds EquipableCards from the player's collection: all levelled cards, every unlevelled
    /// card sitting in a deck, and at most one further unlevelled copy per card Id.
    /// </summary>
    public void RefreshCollectionData() {
        EquipableCards.Clear();
        // A card counts as levelled when its evolution level, experience or level is above zero.
        List<Card> levelled = Singleton<Session>.Instance.Player.Collection.FindAll(x => x.EvolutionLevel > 0 || x.Experience > 0 || x.Level > 0);
        List<Card> unlevelled = Singleton<Session>.Instance.Player.Collection.FindAll(x => !levelled.Contains(x));
        foreach (Card coll_card in unlevelled) {
            if (Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(coll_card)) {
                EquipableCards.Add(coll_card);
            } else if (EquipableCards.Find(x => x.Id == coll_card.Id) == null && levelled.Find(x => x.Id == coll_card.Id && x.EvolutionLevel == 0) == null &&
                            levelled.FindAll(x => x.Id == coll_card.Id).Count < Singleton<Session>.Instance.Player.maxSameCardsInDeck &&
                            Singleton<Session>.Instance.Player.GetCardsInDecks().Find(x => x.Id == coll_card.Id && x.EvolutionLevel == 0) == null) {
                EquipableCards.Add(coll_card);
            }
        }
        // Levelled cards go after all unlevelled ones.
        EquipableCards.AddRange(levelled);

    }

    /// <summary>
    /// Ignored while Inactive, so adding cards does not rebuild a hidden screen.
    /// </summary>
    public void OnAddCards() {
        if (IsActive()) {
            RefreshCollectionData();
            GoToCurrentPage();
        }
    }

    // Return the page number for a specified card (or -1 if the card doesn't belong to this class)
    public int GetPageNumberForCard(Card card, Archetype a) {
        return GetPageNumberForCard(card.Id, a);
    }

    // Return the page number for a specified card Id (or -1 if the card doesn't belong to this class)
    public int GetPageNumberForCard(string card_id, Archetype a) {
        // The archetype list is rebuilt each call, so this works for any archetype, not only the
        // one on screen.
        List<Card> archetype_cards = GetAllCardsForArchetype(a);

        if (archetype_cards == null) {
            return -1;
        }

        int index = archetype_cards.FindIndex(x => x.Id.Equals(card_id));

        if (index < 0) {
            return -1;
        }
        
        // Converts the list index to a zero-based page; index 10 with a page size of 8 gives
        // floor(1.25) = 1.
        return (int)Math.Floor(index / (double)(numRows * numColumns));
    }
}
