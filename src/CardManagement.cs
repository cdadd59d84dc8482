/*
 * Runs the card management screen. A StateMachine moves between the states Inactive, ChooseHero,
 * Deck, Collection, CardDetails and Upgrade, and each transition is handled in
 * OnStateMachineStateChange. An ActivationController shows or hides panels and buttons by
 * re-checking its predicates on every state change and every frame. RefreshCollectionData splits
 * the player's collection into EquipableCards and Duplicates. Those two lists feed CardButtonProxy
 * buttons in three lists: the deck list, the deck-screen collection and the collection screen.
 * Each proxy gets its card bound in OnButtonVisible, and FilterList and SortList then hide and
 * reorder the proxies. SwapCards exchanges a deck card with a collection card on drag-and-drop.
 * SetArchetype must run before any deck list is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Onboarding;
using TMPro;

/// <summary>
/// Unity adds a StateMachine when this component is added, so the GetComponent call in Awake always
/// finds one.
/// </summary>
[RequireComponent(typeof(StateMachine))]
public class CardManagement : Singleton<CardManagement>
{
    /// <summary>
    /// SelectCard reads this flag. While it is true, the next card click is ignored, and the flag
    /// is cleared after that one click.
    /// </summary>
    public bool CardWasScrolled { get; set; }
    /// <summary>
    /// FilterList handles all nine values, but only the collection-screen list obeys them. Start
    /// wires toggles for All, Might, Magic, Skill and Duplicates only.
    /// </summary>
    public enum Filter
    {
        All,
        Magic,
        Skill,
        Might,
        Duplicates,
        Attack,
        Defence,
        Neutral,
        Elemental,
    }

    /// <summary>
    /// SwitchSorting cycles through these values in declaration order, so reordering them changes
    /// the cycle. Element is skipped unless the current state is ChooseHero.
    /// </summary>
    public enum Sorting
    {
        Level,
        EvoLevel,
        Rarity,
        Speed,
        New,
        Element
    }

    protected override bool Persistent { get { return false; } }
    public GameObject deckManagementUI;
    public CardUpgradeUI upgradeUI;
    public GameObject collectionUI;
    public Transform deckList;
    public Transform deckScreenCollectionList;
    public Transform collectionScreenCollectionList;
    public GameObject cardProxyPrefab;
    public GameObject cardDetails;
    public Transform heroes;
    public HeroCollectionItem hero;
    public Image heroBanner;
    public Image heroPanel;

    public TextMeshProUGUI heroName;
    public HeroCollectionItem heroPrefab;
    public Button doneButton;
    public Button sortButton;
    public TextMeshProUGUI sortText;
    public Button collectionSortButton;
    public Button editDeckButton;

    public GameObject editDeckAlert;
    public Button heroAbilitiesButton;
    public Button collectionButton;
    public GameObject collectionAlert;
    public GameObject lockedCardPrefab;
    public Button deckTypeToggle;
    public Toggle sparesToggle;
    public Toggle duplicatesToggle;
    public Toggle magicToggle;
    public Toggle mightToggle;
    public Toggle skillToggle;

    public TextMeshProUGUI title;
    public GameObject info;
    public Button backButton;

    public Button storeButton;
    public Button collectionBackButton;
    public Button collectionStoreButton;

    public ScrollRect deckScreenCollectionScrollRect;
    public ScrollRect collectionScreenCollectionScrollRect;

    public Archetype Archetype { get; private set; }
    /// <summary>
    /// Starts at New, so proxies first appear newest first.
    /// </summary>
    private Sorting currentSorting = Sorting.New;
    /// <summary>
    /// Defaults to All, the first enum value. SetFilter does nothing when the filter is unchanged,
    /// so an explicit SetFilter(Filter.All) at start triggers no refresh.
    /// </summary>
    private Filter currentFilter;
    /// <summary>
    /// Rebuilt by RefreshCollectionData. Each collection entry goes into either this list or
    /// Duplicates, and every card with any level, experience or evolution progress lands here.
    /// </summary>
    public List<Card> EquipableCards { get; set; }
    /// <summary>
    /// Fresh copies that cannot be equipped because another copy of the same Id already takes that
    /// role. Collection lists show one button per Id for these.
    /// </summary>
    public List<Card> Duplicates { get; set; }
    /// <summary>
    /// Set true only around the SendEvent calls made when leaving Upgrade. A transition handled
    /// during those calls then rebuilds its lists even though it comes from CardDetails.
    /// </summary>
    private bool comingFromUpgrade;
    /// <summary>
    /// Set by SelectCard and passed to the CardDetails panel and to upgradeUI.Open.
    /// </summary>
    private Card selectedCard;

    /// <summary>
    /// Index into Archetype.Decks. Several methods check it against Decks.Count before use.
    /// </summary>
    public int CurrentDeckIndex { get; set; }
    /// <summary>
    /// The state that opened CardDetails. An empty string means none is recorded, and the display
    /// predicates then treat the details view as belonging to every screen.
    /// </summary>
    private string stateBeforeDetails = string.Empty;

    /// <summary>
    /// Holds GameObject and predicate pairs registered in Start. Each call to activation.Update
    /// re-evaluates every predicate.
    /// </summary>
    private ActivationController activation = new ActivationController();

    public StateMachine SM;

    /// <summary>
    /// Set by DoOpen from edit_deck. When true, Back from the Deck state quits the whole screen
    /// instead of returning to hero selection.
    /// </summary>
    private bool ShortcutToDeck { get; set; }

    /// <summary>
    /// Counted up in LateUpdate and reset to zero only when a transition actually changes state.
    /// </summary>
    public long FramesInState { get; set; }

    protected override void Awake()
    {
        base.Awake();
        SM = GetComponent<StateMachine>();
        // The lists are created here, before Start, so RefreshCollectionData and the lookup
        // methods have lists to work on as soon as the object exists.
        EquipableCards = new List<Card>();
        Duplicates = new List<Card>();
        FramesInState = 0;
        CurrentDeckIndex = 0;
    }

    private void LateUpdate()
    {
        FramesInState++;
    }

    /// <summary>
    /// True on the Deck screen. It also stays true while card details are open from Deck, or from
    /// no recorded screen, so the deck controls remain shown during details.
    /// </summary>
    private bool ShouldDisplayDeckScreenElements()
    {
        return SM.CurrentState == "Deck" ||
            (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Deck" || stateBeforeDetails == string.Empty));
    }

    private bool ShouldDisplayHeroScreenElements()
    {
        return SM.CurrentState == "ChooseHero" ||
            (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "ChooseHero" || stateBeforeDetails == string.Empty));
    }

    private bool SelectedArchetypeHasNewCards()
    {
        return HasNewCards(Archetype);
    }

    private bool HasNewCards(Archetype a)
    {
        return false;
    }

    private bool HasNewCards()
    {
        return false;
    }

    /// <summary>
    /// The collection panel shows while open on the Collection screen, or in details opened from
    /// Collection. A running card opening hides it only in the details case.
    /// </summary>
    private bool ShouldDisplayCollection()
    {
        return IsOpen() && (SM.CurrentState == "Collection" || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Collection" || stateBeforeDetails == string.Empty) && !CardOpeningUI.IsActive()));
    }

    /// <summary>
    /// The exact negation of the collection half of ShouldDisplayCollectionBackShopButtons. Exactly
    /// one pair of back and shop buttons is visible while the screen is open and no card opening
    /// runs.
    /// </summary>
    private bool ShouldDisplayBackShopButtons()
    {
        return IsOpen() && !CardOpeningUI.IsActive() && !(SM.CurrentState == "Collection" || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Collection" || stateBeforeDetails == string.Empty)));
    }

    private bool ShouldDisplayCollectionBackShopButtons()
    {
        return IsOpen() && !CardOpeningUI.IsActive() && (SM.CurrentState == "Collection" || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Collection" || stateBeforeDetails == string.Empty)));
    }

    private void Start()
    {
        CardWasScrolled = false;
        // The main panel stays up in ChooseHero, Deck and CardDetails. It hides in Upgrade and
        // Collection, where their own panels take over.
        activation.Add(deckManagementUI, () => { return IsOpen() && SM.CurrentState != "Upgrade" && SM.CurrentState != "Collection" && !CardOpeningUI.IsActive(); }, false);
        activation.Add(collectionUI, () => { return ShouldDisplayCollection(); }, false);
        activation.Add(upgradeUI.gameObject, () => { return SM.CurrentState == "Upgrade" && !CardOpeningUI.IsActive(); }, false);
        activation.Add(backButton.gameObject, ShouldDisplayBackShopButtons, false);
        activation.Add(storeButton.gameObject, ShouldDisplayBackShopButtons, false);
        activation.Add(collectionBackButton.gameObject, ShouldDisplayCollectionBackShopButtons, false);
        activation.Add(collectionStoreButton.gameObject, ShouldDisplayCollectionBackShopButtons, false);
        activation.Add(cardDetails, () => { return SM.CurrentState == "CardDetails" && !CardOpeningUI.IsActive(); }, false);
        activation.Add(doneButton.gameObject, ShouldDisplayDeckScreenElements, false);
        activation.Add(sortButton.gameObject, ShouldDisplayDeckScreenElements, false);
        activation.Add(info, ShouldDisplayDeckScreenElements, false);
        activation.Add(sortText.gameObject, ShouldDisplayDeckScreenElements, false);
        activation.Add(heroAbilitiesButton.gameObject, ShouldDisplayHeroScreenElements, false);
        activation.Add(collectionButton.gameObject, ShouldDisplayHeroScreenElements, false);
        activation.Add(editDeckButton.gameObject, ShouldDisplayHeroScreenElements, false);
        activation.Add(editDeckAlert, SelectedArchetypeHasNewCards, false);
        activation.Add(collectionAlert, HasNewCards, false);
        // Unlike the other deck-screen elements, the deck type toggle hides during CardDetails
        // because it checks the Deck state alone.
        activation.Add(deckTypeToggle.gameObject, () => SM.CurrentState == "Deck", false);
        activation.Add(heroes.gameObject, () => { return ShouldDisplayHeroScreenElements(); }, false);
        activation.Add(deckScreenCollectionList.gameObject, () => { return ShouldDisplayDeckScreenElements(); }, false);

        sortButton.onClick.AddListener(() => { SwitchSorting(); });
        collectionSortButton.onClick.AddListener(() => { SwitchSorting(); });
        heroAbilitiesButton.onClick.AddListener(() => { HeroManagementUI.Instance.Open(Archetype); });
        doneButton.onClick.AddListener(() => { SM.SendEvent("ChooseHero"); });
        collectionButton.onClick.AddListener(() => { SM.SendEvent("Collection"); });
        editDeckButton.onClick.AddListener(() => { EditDeck(); });
        // ToggleDeckType waits a frame partway through, so it has to run as a coroutine.
        deckTypeToggle.onClick.AddListener(() => { StartCoroutine(ToggleDeckType()); });

        backButton.onClick.AddListener(() => { Back(); });
        storeButton.onClick.AddListener(() => { SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "decks"); });
        collectionBackButton.onClick.AddListener(() => { Back(); });
        collectionStoreButton.onClick.AddListener(() => { SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "decks"); });
        // The toggles act only when switched on. Turning one off inside its group does nothing,
        // because the toggle turned on calls SetFilter.
        sparesToggle.onValueChanged.AddListener(delegate (bool b) { if (b) { SetFilter(Filter.All); } });
        mightToggle.onValueChanged.AddListener(delegate (bool b) { if (b) { SetFilter(Filter.Might); } });
        magicToggle.onValueChanged.AddListener(delegate (bool b) { if (b) { SetFilter(Filter.Magic); } });
        skillToggle.onValueChanged.AddListener(delegate (bool b) { if (b) { SetFilter(Filter.Skill); } });
        duplicatesToggle.onValueChanged.AddListener(delegate (bool b) { if (b) { SetFilter(Filter.Duplicates); } });
    }

    /// <summary>
    /// Moves to the Deck state only when the archetype can equip at least one card that is not
    /// already in the current deck. Otherwise it queues a message, and the onboarding event goes
    /// out a frame later.
    /// </summary>
    private void EditDeck()
    {
        if (GetEquipableCardsCount(Archetype) > 0)
        {
            SM.SendEvent("Deck");
            StartCoroutine(NotifyOnboardingNextFrame("Deck"));
        }
        else
        {
            MessageBoxManager.Instance.Enqueue(
                  "You don't have any extra cards to put in your deck. You can build up your collection by taking part in King's Arena and Gauntlet events, or buy buying packs in the Shop!".Localise("CM_NO_SPARE_ACTION_CARDS_EDIT_DECK"),
                  true,
                  new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise()) });
        }
    }

    /// <summary>
    /// Flips between the attack and defence decks, and any index other than the attack index
    /// switches to attack. The deck list is rebuilt at once. The collection list is rebuilt after
    /// the end of the frame, so the removed proxies are gone before PopulateCollectionList checks
    /// for existing children, which would otherwise make it return early.
    /// </summary>
    private IEnumerator ToggleDeckType()
    {
        if (CurrentDeckIndex == Archetype.AttackDeckIndex)
        {
            CurrentDeckIndex = Archetype.DefenceDeckIndex;
            deckTypeToggle.GetComponentInChildren<TextMeshProUGUI>().text = "Defence Deck".Localise();
        }
        else
        {
            CurrentDeckIndex = Archetype.AttackDeckIndex;
            deckTypeToggle.GetComponentInChildren<TextMeshProUGUI>().text = "Attack Deck".Localise();
        }
        foreach (Transform t in deckList)
        {
            t.GetComponent<CardButtonProxy>().Destroy();
        }
        PopulateDeckList();
        foreach (Transform t in deckScreenCollectionList)
        {
            t.GetComponent<CardButtonProxy>().Destroy();
        }
        yield return new WaitForEndOfFrame();
        PopulateCollectionList(deckScreenCollectionList);
        // Runs after repopulating, so the rebuilt Duplicates list is what FilterList uses next to
        // hide duplicate buttons.
        RefreshCollectionData();
        RefreshFilteringAndSorting();
        // Resets both scroll views to their left edge, because the list contents changed.
        deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
        collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
    }

    public bool IsOpen()
    {
        return SM.CurrentState != "Inactive";
    }

    public void Back()
    {
        // When the screen was opened straight into deck editing, Back leaves entirely instead of
        // stepping back to hero selection.
        if (SM.CurrentState == "Deck" && ShortcutToDeck)
        {
            SM.SendEvent("Quit");
        }
        else
        {
            SM.SendEvent("Back");
        }
    }

    private bool HasDoneNewCardTutorial()
    {
        return SingletonConfig<OnboardingManager>.Instance.HasCompleted("NewCardsTutorial");
    }

    private bool HasDoneCardUpgradeCardTutorial()
    {
        return SingletonConfig<OnboardingManager>.Instance.HasCompleted("CardUpgrade");
    }

    /// <summary>
    /// Sends the event that returns to the screen which opened the details; the Deck screen uses
    /// CloseDetails. With no recorded origin, no event is sent, but the record is still cleared.
    /// </summary>
    public void OnCloseDetails()
    {
        if (stateBeforeDetails == "ChooseHero")
        {
            SM.SendEvent("ChooseHero");
        }
        else if (stateBeforeDetails == "Deck")
        {
            SM.SendEvent("CloseDetails");
        }
        else if (stateBeforeDetails == "Collection")
        {
            SM.SendEvent("Collection");
        }
        stateBeforeDetails = string.Empty;
    }

    /// <summary>
    /// GetComponentsInChildren with true includes inactive children, so buttons hidden by filtering
    /// are updated too.
    /// </summary>
    public void RefreshCardButtons(bool particles)
    {
        foreach (CardButtonNew c in deckList.GetComponentsInChildren<CardButtonNew>(true))
        {
            c.UpdateAppearance(particles, true);
        }
        foreach (CardButtonNew c in deckScreenCollectionList.GetComponentsInChildren<CardButtonNew>(true))
        {
            c.UpdateAppearance(particles, true);
        }
        foreach (CardButtonNew c in collectionScreenCollectionList.GetComponentsInChildren<CardButtonNew>(true))
        {
            c.UpdateAppearance(particles, true);
        }
    }

    /// <summary>
    /// Drop handler for drag-and-drop. c1 is whichever of the two buttons holds a card in the
    /// current deck, checking dropped_on first, and c2 is the other. For example, dragging
    /// collection card A onto deck card B gives c1 as B's button and c2 as A's button.
    /// </summary>
    public void SwapCards(GameObject dragged, GameObject dropped_on)
    {
        if (Archetype == null || CurrentDeckIndex >= Archetype.Decks.Count)
        {
            return;
        }
        Debug.Log("Trying to swap " + dragged + " and " + dropped_on);
        List<Card> deck = Archetype.Decks[CurrentDeckIndex];
        CardButtonNew c1 = deck.Contains(dropped_on.GetComponent<CardButtonNew>().Card) ? dropped_on.GetComponent<CardButtonNew>() : dragged.GetComponent<CardButtonNew>();
        CardButtonNew c2 = c1 == dropped_on.GetComponent<CardButtonNew>() ? dragged.GetComponent<CardButtonNew>() : dropped_on.GetComponent<CardButtonNew>();
        Card deck_card = c1.Card;
        Card collection_card = c2.Card;
        // Legendary cards need the archetype's Level to reach archetypeLevelToEquipLegendary. The
        // message is formatted with that threshold plus one.
        if (collection_card.IsLegendary() && Archetype.Level < SingletonConfig<CardManager>.Instance.archetypeLevelToEquipLegendary)
        {
            string message = string.Format("SSR_HERO_LEVEL".Localise(), (SingletonConfig<CardManager>.Instance.archetypeLevelToEquipLegendary + 1));
            MessageBoxManager.Instance.Enqueue(message, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise()) });
            return;
        }
        // The duplicate limit counts deck cards with the same Id. While that count is under the
        // limit, a legendary also counts its linked SR config and a super rare counts its linked
        // SSR config. For example, with a limit of 2 and one copy each of legendary X and its SR
        // form in the deck: 1 + 1 = 2, so the swap is refused with the SSR alert.
        string alert = "CARD_DUPLICATE_CANNOT_PUT_IN_DECK".Localise();
        int sameCardsInDeck = deck.FindAll(x => x.Id == collection_card.Id).Count;
        if (sameCardsInDeck < Singleton<Session>.Instance.Player.maxSameCardsInDeck)
        {
            if (collection_card.IsLegendary() && collection_card.RelevantSRConfigId != null && !collection_card.RelevantSRConfigId.Equals(string.Empty))
            {
                sameCardsInDeck += deck.FindAll(x => x.Id == collection_card.RelevantSRConfigId).Count;
                alert = "CARD_SSR_DUPLICATE_CANNOT_PUT_IN_DECK".Localise();
            }
            else if (collection_card.IsSuperRare() && collection_card.RelevantSSRConfigId != null && !collection_card.RelevantSSRConfigId.Equals(string.Empty))
            {
                sameCardsInDeck += deck.FindAll(x => x.Id == collection_card.RelevantSSRConfigId).Count;
                alert = "CARD_SSR_DUPLICATE_CANNOT_PUT_IN_DECK".Localise();
            }
        }

        if (sameCardsInDeck >= Singleton<Session>.Instance.Player.maxSameCardsInDeck)
        {
            MessageBoxManager.Instance.Enqueue(alert, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise()) });
            return;
        }
        // Player.SwapCards receives the dropped_on card first and the dragged card second, not the
        // c1 and c2 order. The buttons change only when it returns true.
        if (Singleton<Session>.Instance.Player.SwapCards(Archetype, dropped_on.GetComponent<CardButtonNew>().Card, dragged.GetComponent<CardButtonNew>().Card, CurrentDeckIndex))
        {
            Debug.Log("Swapping " + dragged + " and " + dropped_on);
            c1.SetCard(collection_card);
            c1.GetComponent<Button>().onClick.RemoveAllListeners();
            c1.GetComponent<Button>().onClick.AddListener(() => { Singleton<CardManagement>.Instance.SelectCard(collection_card); });
            c1.GetComponentInParent<CardButtonProxy>().Content = collection_card;
            // The collection list also holds a hidden proxy for every card in the deck. That proxy
            // is repointed to the card now in the deck, while c2 below takes the card that left
            // it, so each card keeps exactly one proxy.
            foreach (CardButtonProxy cbp in deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true))
            {
                if (cbp.Content == deck_card)
                {
                    cbp.Content = collection_card;
                    break;
                }
            }
            c2.SetCard(deck_card);
            c2.GetComponent<Button>().onClick.RemoveAllListeners();
            c2.GetComponent<Button>().onClick.AddListener(() => { Singleton<CardManagement>.Instance.SelectCard(deck_card); });
            c2.GetComponentInParent<CardButtonProxy>().Content = deck_card;
            StartCoroutine(NotifyOnboardingNextFrame("EditedDeck"));
        }
    }

    /// <summary>
    /// Delays the onboarding event until the end of the current frame, after the state change and
    /// UI work started in this frame.
    /// </summary>
    private IEnumerator NotifyOnboardingNextFrame(string s)
    {
        yield return new WaitForEndOfFrame();
        SingletonConfig<OnboardingManager>.Instance.SendEvent(s);
    }

    /// <summary>
    /// Cards with any level, experience or evolution always count as equipable. A fresh card counts
    /// as equipable if it is in a deck. A fresh card outside the decks counts as equipable only if
    /// all of these hold: no same-Id card is already equipable, no levelled same-Id card has
    /// evolution 0, fewer than maxSameCardsInDeck levelled same-Id cards exist, and no deck holds a
    /// same-Id evolution-0 card. Any other fresh card is a duplicate. For example, three fresh
    /// copies of X give one equipable and two duplicates.
    /// </summary>
    public void RefreshCollectionData()
    {
        EquipableCards.Clear();
        Duplicates.Clear();
        List<Card> levelled = Singleton<Session>.Instance.Player.Collection.FindAll(x => x.EvolutionLevel > 0 || x.Experience > 0 || x.Level > 0);
        List<Card> collection = Singleton<Session>.Instance.Player.Collection.FindAll(x => !levelled.Contains(x));
        foreach (Card card in collection)
        {
            if (Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(card))
            {
                EquipableCards.Add(card);
            }
            else if (EquipableCards.Find(x => x.Id == card.Id) == null && levelled.Find(x => x.Id == card.Id && x.EvolutionLevel == 0) == null && levelled.FindAll(x => x.Id == card.Id).Count < Singleton<Session>.Instance.Player.maxSameCardsInDeck && Singleton<Session>.Instance.Player.GetCardsInDecks().Find(x => x.Id == card.Id && x.EvolutionLevel == 0) == null)
            {
                EquipableCards.Add(card);
            }
            else
            {
                Duplicates.Add(card);
            }
        }
        // Levelled cards are appended after the fresh ones, so the fresh-card checks above see
        // only fresh equipables.
        EquipableCards.AddRange(levelled);
    }

    public void OnRemoveCards(List<Card> cards)
    {
        StartCoroutine(OnRemoveCardsNextFrame(cards));
    }

    /// <summary>
    /// The proxies are captured before RefreshCollectionData changes the lists. Equipable cards
    /// lose their own proxies directly, while duplicates are handled per Id afterwards.
    /// </summary>
    private IEnumerator OnRemoveCardsNextFrame(List<Card> cards)
    {
        yield return new WaitForEndOfFrame();
        List<CardButtonProxy> deck_screen_buttons = deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        List<CardButtonProxy> collection_screen_buttons = collectionScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        foreach (Card card in cards)
        {
            if (EquipableCards.Contains(card))
            {
                CardButtonProxy b = deck_screen_buttons.Find(x => x.Content == card);
                if (b != null)
                {
                    b.Destroy();
                }
                b = collection_screen_buttons.Find(x => x.Content == card);
                if (b != null)
                {
                    b.Destroy();
                }
            }
        }
        // Must read Duplicates before the refresh below, because the rebuilt list no longer
        // contains the removed cards.
        List<Card> duplicates = cards.FindAll(x => Duplicates.Contains(x));
        HashSet<string> duplicate_ids = new HashSet<string>();
        foreach (Card c in duplicates)
        {
            duplicate_ids.Add(c.Id);
        }
        RefreshCollectionData();
        foreach (string card_id in duplicate_ids)
        {
            // Counts the duplicates that remain for this Id. Duplicates share one button per Id,
            // so the button is destroyed when none remain and repointed to a survivor otherwise.
            int idx = Duplicates.FindAll(x => x.Id == card_id).Count;
            CardButtonProxy b1 = deck_screen_buttons.Find(x => x != null && x.Content != null && x.Content.Id == card_id);
            CardButtonProxy b2 = collection_screen_buttons.Find(x => x != null && x.Content != null && x.Content.Id == card_id);
            if (idx <= 0)
            {
                if (b1 != null)
                {
                    b1.Destroy();
                }
                if (b2 != null)
                {
                    b2.Destroy();
                }
            }
            else
            {
                Card new_dupe = Duplicates.Find(x => x.Id == card_id);
                if (b1 != null)
                {
                    b1.Content = new_dupe;
                    CardButtonNew c = b1.GetComponentInChildren<CardButtonNew>();
                    if (c != null)
                    {
                        c.GetComponent<Button>().onClick.RemoveAllListeners();
                        c.GetComponent<Button>().onClick.AddListener(() => { SelectCard(new_dupe); });
                    }
                }
                if (b2 != null)
                {
                    b2.Content = new_dupe;
                    CardButtonNew c = b2.GetComponent<CardButtonNew>();
                    if (c != null)
                    {
                        c.GetComponent<Button>().onClick.RemoveAllListeners();
                        c.GetComponent<Button>().onClick.AddListener(() => { SelectCard(new_dupe); });
                    }
                }
            }
        }
    }

    /// <summary>
    /// A coroutine, so callers must start it with StartCoroutine. It defers OnAddCards to the end
    /// of the frame.
    /// </summary>
    public IEnumerator OnAddCardsNextFrame(List<Card> cards, List<FeederCard> feeder_cards)
    {
        yield return new WaitForEndOfFrame();
        OnAddCards(cards, feeder_cards);
    }

    /// <summary>
    /// Does nothing while the screen is closed. The data refresh comes first so that Duplicates
    /// already includes the new cards.
    /// </summary>
    public void OnAddCards(List<Card> cards, List<FeederCard> feeder_cards)
    {
        if (IsOpen())
        {
            RefreshCollectionData();
            List<CardButtonProxy> deck_screen_buttons = deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();
            List<CardButtonProxy> collection_screen_buttons = collectionScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();

            foreach (Card card in cards)
            {
                if (Duplicates.Contains(card))
                {
                    List<Card> dupes_copy = Duplicates.FindAll(x => x.Id == card.Id);
                    CardButtonProxy b = null;
                    foreach (Card other_dupe in dupes_copy)
                    {
                        b = deck_screen_buttons.Find(x => x.Content == other_dupe);
                        if (b != null)
                        {
                            break;
                        }
                    }
                    // A new duplicate gets a button only if no existing button shows a duplicate
                    // of its Id, and only if the list was already built. An empty list is filled
                    // later by PopulateCollectionList.
                    if (b == null && deck_screen_buttons.Count > 0)
                    {
                        GameObject card_proxy = CreateDuplicateButton(card, deckScreenCollectionList);
                        // Adding the new proxy to the captured list stops a later card of the same
                        // Id in this batch from creating a second button.
                        deck_screen_buttons.Add(card_proxy.GetComponent<CardButtonProxy>());
                    }

                    b = null;
                    foreach (Card other_dupe in dupes_copy)
                    {
                        b = collection_screen_buttons.Find(x => x.Content == other_dupe);
                        if (b != null)
                        {
                            break;
                        }
                    }
                    if (b == null && collection_screen_buttons.Count > 0)
                    {
                        GameObject card_proxy = CreateDuplicateButton(card, collectionScreenCollectionList);
                        collection_screen_buttons.Add(card_proxy.GetComponent<CardButtonProxy>());
                    }
                }
                else
                {
                    // Non-duplicates always get their own button, but only in lists that already
                    // have proxies.
                    if (deck_screen_buttons.Count > 0)
                    {
                        CreateNonDuplicateButton(card, deckScreenCollectionList);
                    }
                    if (collection_screen_buttons.Count > 0)
                    {
                        CreateNonDuplicateButton(card, collectionScreenCollectionList);
                    }
                }
            }
            RefreshFilteringAndSorting();
            // While the upgrade panel is open, it is also told about the added cards and feeder
            // cards.
            if (SM.CurrentState == "Upgrade")
            {
                upgradeUI.OnAddCards(cards, feeder_cards);
            }
        }
    }

    /// <summary>
    /// Runs through ExecuteOnVisible when a proxy becomes visible, and binds the proxy's current
    /// card to its button. Duplicates hide level and XP and cannot be dragged. Other cards get a
    /// drag handler that calls SwapCards, enabled only on the deck screen.
    /// </summary>
    private void OnButtonVisible(GameObject proxy, bool collection, bool deck_screen)
    {
        if (proxy.GetComponent<CardButtonProxy>().Content == null)
        {
            return; // Card removed from collection
        }
        bool isDuplicate = Duplicates.Contains(proxy.GetComponent<CardButtonProxy>().Content);
        GameObject o = proxy.GetComponentInChildren<CardButtonNew>().gameObject;
        if (deck_screen)
        {
            o.GetComponent<VerticalLayoutGroup>().childForceExpandWidth = false;
        }
        o.GetComponent<CardButtonNew>().SetCard(proxy.GetComponent<CardButtonProxy>().Content);
        o.GetComponent<Button>().onClick.RemoveAllListeners();
        // The listener reads the proxy's Content at click time, so later Content changes, such as
        // those in SwapCards, take effect without rebinding.
        o.GetComponent<Button>().onClick.AddListener(() => { SelectCard(proxy.GetComponent<CardButtonProxy>().Content); });
        o.GetComponent<CardButtonNew>().levelAndXP.SetActive(!isDuplicate);
        o.GetComponent<CardButtonNew>().Desaturate = false;
        if (isDuplicate)
        {
            CardButtonDragAndDrop dnd = o.GetComponent<CardButtonDragAndDrop>();
            if (dnd != null)
            {
                dnd.enabled = false;
            }
        }
        else
        {
            CardButtonDragAndDrop dnd = o.GetComponent<CardButtonDragAndDrop>();
            if (dnd == null)
            {
                dnd = o.AddComponent<CardButtonDragAndDrop>();
            }
            dnd.DropAction = SwapCards;
            dnd.enabled = deck_screen;
        }

        // Only PopulateDeckList passes false here, so only deck list buttons have the front's
        // minimum width cleared.
        if (!collection)
        {
            o.GetComponent<CardButtonNew>().Front.GetComponent<LayoutElement>().minWidth = 0;
        }

        Button b = o.GetComponent<Button>();
        if (b != null)
        {
            b.interactable = true;
        }
    }

    /// <summary>
    /// Builds the same proxy as CreateNonDuplicateButton. Whether the button acts as a duplicate is
    /// decided later in OnButtonVisible from Duplicates membership. Deck-screen buttons are scaled
    /// to 0.7.
    /// </summary>
    private GameObject CreateDuplicateButton(Card card, Transform collection_list)
    {
        GameObject proxy = Instantiate(cardProxyPrefab);
        proxy.GetComponent<CardButtonProxy>().ParentRectTransform = collection_list == deckScreenCollectionList ? deckScreenCollectionScrollRect.GetComponent<RectTransform>() : collectionScreenCollectionScrollRect.GetComponent<RectTransform>();
        proxy.transform.SetParent(collection_list, false);
        if (collection_list == deckScreenCollectionList)
        {
            proxy.GetComponent<RectTransform>().localScale = new Vector3(0.7f, 0.7f, 1f);
        }
        proxy.GetComponent<CardButtonProxy>().Content = card;
        proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = delegate
        {
            OnButtonVisible(proxy, true, collection_list == deckScreenCollectionList);
        };
        return proxy;
    }

    private GameObject CreateNonDuplicateButton(Card card, Transform collection_list)
    {
        GameObject proxy = Instantiate(cardProxyPrefab);
        proxy.GetComponent<CardButtonProxy>().ParentRectTransform = collection_list == deckScreenCollectionList ? deckScreenCollectionScrollRect.GetComponent<RectTransform>() : collectionScreenCollectionScrollRect.GetComponent<RectTransform>();
        proxy.transform.SetParent(collection_list, false);
        if (collection_list == deckScreenCollectionList)
        {
            proxy.GetComponent<RectTransform>().localScale = new Vector3(0.7f, 0.7f, 1f);
        }
        proxy.GetComponent<CardButtonProxy>().Content = card;
        proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = delegate
        {
            OnButtonVisible(proxy, true, collection_list == deckScreenCollectionList);
        };
        return proxy;
    }

    /// <summary>
    /// Builds a list once and returns early while a proxy is already found. It adds one button per
    /// equipable card and one per duplicate Id, then sorts by title before applying the current
    /// sort.
    /// </summary>
    private void PopulateCollectionList(Transform collection_list)
    {
        if (collection_list.GetComponentInChildren<CardButtonProxy>() != null)
        {
            return;
        }
        foreach (Card card in EquipableCards)
        {
            CreateNonDuplicateButton(card, collection_list);
        }
        HashSet<string> done = new HashSet<string>();
        foreach (Card card in Duplicates)
        {
            if (done.Contains(card.Id))
            {
                continue;
            }
            done.Add(card.Id);
            CreateDuplicateButton(card, collection_list);
        }
        SortList(collection_list, true);
    }

    /// <summary>
    /// Expects Archetype to be set. It adds one proxy per card of the current deck, with the deck
    /// list itself as the visibility parent.
    /// </summary>
    private void PopulateDeckList()
    {
        if (CurrentDeckIndex >= Archetype.Decks.Count)
        {
            Debug.LogError("Trying to PopulateDeckList with deck index " + CurrentDeckIndex + " but the number of decks is " + Archetype.Decks.Count);
            return;
        }
        foreach (Card card in Archetype.Decks[CurrentDeckIndex])
        {
            GameObject proxy = Instantiate(cardProxyPrefab);
            proxy.GetComponent<CardButtonProxy>().ParentRectTransform = deckList.GetComponent<RectTransform>();
            proxy.transform.SetParent(deckList, false);
            proxy.GetComponent<CardButtonProxy>().Content = card;
            proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = delegate
            {
                OnButtonVisible(proxy, false, true);
            };
        }
        SortList(deckList, true);
    }

    public void SelectCard(Card card)
    {
        // A click that ends a scroll is ignored. The flag is reset either way, so only one click
        // is swallowed.
        if (!CardWasScrolled)
        {
            selectedCard = card;
            SM.SendEvent("Details");
            card.IsNew = false;

            if (SoundManager.Instance)
            {
                SoundManager.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
            }
        }
        CardWasScrolled = false;
    }

    /// <summary>
    /// Opens on the player's first archetype with edit_deck false, so the screen stays on hero
    /// selection.
    /// </summary>
    public void Open()
    {
        Open(Singleton<Session>.Instance.Player.Archetypes[0], false);
    }

    /// <summary>
    /// The order matters. Activate comes first, then the data refresh, then Archetype is cleared
    /// and hero buttons are rebuilt. After stale collection proxies are destroyed, the requested
    /// archetype is selected. Clearing to null first makes the later SetArchetype(a) see a change,
    /// so it rebuilds the deck list even for the archetype left from last time.
    /// </summary>
    private void DoOpen(Archetype a, bool edit_deck = true)
    {
        ShortcutToDeck = edit_deck;
        SM.SendEvent("Activate");
        RefreshCollectionData();
        Analytics.OnNavAction("decks", "main_area", "enter");
        if (MusicManager.Instance)
        {
            MusicManager.Instance.PlayMusic(MusicManager.MusicType.Crafting);
        }
        SetArchetype(null);

        ResetToggles();
        foreach (Transform t in heroes)
        {
            Destroy(t.gameObject);
        }
        foreach (Archetype arch in Singleton<Session>.Instance.Player.Archetypes)
        {
            GameObject heroButton = Instantiate(heroPrefab.gameObject);
            HeroCollectionItem archetype_container = heroButton.GetComponent<HeroCollectionItem>();
            archetype_container.Archetype = arch;
            // A local per iteration gives each lambda its own archetype.
            Archetype copy = arch;
            archetype_container.alertActivator = () => { return HasNewCards(copy); };
            // Clicking the already-selected hero reaches SetArchetype's same-Id branch, which
            // opens deck editing.
            heroButton.GetComponent<Button>().onClick.AddListener(() => { SetArchetype(copy); if (SoundManager.Instance) { SoundManager.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC); } });
            heroButton.transform.SetParent(heroes, false);
        }
        foreach (Transform t in deckScreenCollectionList)
        {
            t.GetComponent<CardButtonProxy>().Destroy();
        }
        foreach (Transform t in collectionScreenCollectionList)
        {
            t.GetComponent<CardButtonProxy>().Destroy();
        }
        RefreshFilteringAndSorting();
        if (a != null)
        {
            SetArchetype(a);
            // Jumps to deck editing only if spare cards exist and OnboardingManager reports no
            // EquipCards step.
            if (edit_deck && GetEquipableCardsCount(a) > 0 && SingletonConfig<OnboardingManager>.Instance.GetStep<EquipCards>() == null)
            {
                StartCoroutine(GoToDeckNextFrame());
            }
        }

        StartCoroutine(NotifyOnboardingNextFrame("OpenCardManagement"));
    }

    /// <summary>
    /// A second Open while the screen is active is logged and ignored.
    /// </summary>
    public void Open(Archetype a, bool edit_deck = true)
    {
        if (IsOpen())
        {
            Debug.LogError("Trying to open card management when already open");
            return;
        }
        DoOpen(a, edit_deck);
    }

    /// <summary>
    /// Waits so that the Activate transition and archetype setup from this frame finish before the
    /// Deck event.
    /// </summary>
    private IEnumerator GoToDeckNextFrame()
    {
        yield return new WaitForEndOfFrame();
        SM.SendEvent("Deck");
        StartCoroutine(NotifyOnboardingNextFrame("Deck"));
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Visibility is updated before anything else, so the predicates already see the new state.
        activation.Update();

        if (change.To != change.From)
        {
            FramesInState = 0;
        }

        if (change.To == "ChooseHero")
        {
            // Only on the first entry from Inactive is the shop button locked or unlocked and
            // desaturated, based on ShopUnlocked. DoOpen has already refreshed the data.
            if (change.From == "Inactive")
            {
                if (SingletonConfig<OnboardingManager>.Instance.HasCompleted("ShopUnlocked"))
                {
                    storeButton.interactable = true;
                    storeButton.GetComponent<UIDesaturate>().SetDesaturation(0);
                }
                else
                {
                    storeButton.interactable = false;
                    storeButton.GetComponent<UIDesaturate>().SetDesaturation(1);
                }
            }
            else if (change.From != "CardDetails" || this.comingFromUpgrade)
            {
                RefreshCollectionData();
                RefreshFilteringAndSorting();
            }
            // Leaving the deck screen turns off dragging in its collection list a frame later.
            if (change.From == "Deck")
            {
                StartCoroutine(AllowDragAndDropNextFrame(false));
            }
            deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            StartCoroutine(NotifyOnboardingNextFrame("ChooseHero"));
        }
        else if (change.To == "Deck")
        {
            deckTypeToggle.GetComponentInChildren<TextMeshProUGUI>().text = CurrentDeckIndex == Archetype.AttackDeckIndex ? "Attack Deck".Localise() : "Defence Deck".Localise();
            // The list is built from the lists as they stand. The refresh then updates Duplicates
            // before filtering hides duplicate buttons.
            if (change.From != "CardDetails" || this.comingFromUpgrade)
            {
                PopulateCollectionList(deckScreenCollectionList);
                RefreshCollectionData();
                if (change.From == "ChooseHero")
                {
                    StartCoroutine(AllowDragAndDropNextFrame(true));
                }
                RefreshFilteringAndSorting();
                deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
                collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            }
        }
        else if (change.To == "Collection")
        {
            if (change.From != "CardDetails" || this.comingFromUpgrade)
            {
                PopulateCollectionList(collectionScreenCollectionList);
                RefreshFilteringAndSorting();
            }
        }
        else if (change.To == "CardDetails")
        {
            // Details reached from Upgrade are never shown. The upgrade panel closes, and the
            // state goes straight back to the screen recorded before details, with
            // comingFromUpgrade marking that hop. Buttons then refresh with particles.
            if (change.From == "Upgrade")
            {
                upgradeUI.Close();
                comingFromUpgrade = true;
                if (stateBeforeDetails == "ChooseHero")
                {
                    SM.SendEvent("ChooseHero");
                }
                else if (stateBeforeDetails == "Deck")
                {
                    SM.SendEvent("CloseDetails");
                }
                else if (stateBeforeDetails == "Collection")
                {
                    SM.SendEvent("Collection");
                }
                comingFromUpgrade = false;
                RefreshCardButtons(true);
                stateBeforeDetails = string.Empty;
            }
            else
            {
                cardDetails.GetComponentInChildren<CardDetails>().Card = selectedCard;
                // Records the screen that opened details so that closing can return to it.
                stateBeforeDetails = change.From;
            }
        }
        else if (change.To == "Upgrade")
        {
            upgradeUI.Open(selectedCard);
        }
        else if (change.To == "Inactive" && change.From != string.Empty)
        {
            if (MusicManager.Instance)
            {
                MusicManager.Instance.PlayMusic(MusicManager.MusicType.Map);
            }
            if (change.From == "Upgrade")
            {
                upgradeUI.Close();
            }
            foreach (Transform t in deckList)
            {
                t.GetComponent<CardButtonProxy>().Destroy();
            }
            foreach (Transform t in deckScreenCollectionList)
            {
                t.GetComponent<CardButtonProxy>().Destroy();
            }
            foreach (Transform t in collectionScreenCollectionList)
            {
                t.GetComponent<CardButtonProxy>().Destroy();
            }
            UIVisibilityProxy<Card>.ClearPool();
            UIVisibilityProxy<FeederCard>.ClearPool();
        }
    }

    /// <summary>
    /// Includes inactive buttons, so cards hidden by the current filter are switched as well.
    /// </summary>
    private IEnumerator AllowDragAndDropNextFrame(bool b)
    {
        yield return new WaitForEndOfFrame();
        foreach (CardButtonDragAndDrop c in deckScreenCollectionList.GetComponentsInChildren<CardButtonDragAndDrop>(true))
        {
            c.enabled = b;
        }
    }

    private void Update()
    {
        // Records whether the upgrade panel was inactive before the update. If the panel becomes
        // active in this frame, its particle effects are turned off.
        bool beingEnabled = !upgradeUI.gameObject.activeInHierarchy;
        activation.Update();
        if (beingEnabled && upgradeUI.gameObject.activeInHierarchy)
        {
            upgradeUI.TurnOffParticleEffects();
        }

        // Refreshes every hero button each frame.
        HeroCollectionItem[] items = heroes.GetComponentsInChildren<HeroCollectionItem>();
        for (int i = 0; i < items.Length; i++)
        {
            items[i].Refresh();
        }
    }

    /// <summary>
    /// Counts equipable cards that archetype a can use and that are not already in the deck at
    /// CurrentDeckIndex. An out-of-range index logs an error and returns 0, which makes EditDeck
    /// show its message.
    /// </summary>
    private int GetEquipableCardsCount(Archetype a)
    {
        if (CurrentDeckIndex >= a.Decks.Count)
        {
            Debug.LogError("Trying to GetEquippableCardsCount for deck index " + CurrentDeckIndex + " but the number of decks is " + a.Decks.Count);
            return 0;
        }
        List<Card> equipableCards = EquipableCards.FindAll(x => a.CanEquip(x));
        equipableCards = equipableCards.FindAll(x => !a.Decks[CurrentDeckIndex].Contains(x));
        return equipableCards.Count;
    }

    /// <summary>
    /// Expects Archetype to be set. Other heroes are fully desaturated, with the component added if
    /// missing, and every hero button, the current one included, stops responding.
    /// </summary>
    public void DisableChangingArchetype()
    {
        foreach(HeroCollectionItem hci in heroes.GetComponentsInChildren<HeroCollectionItem>())
        {
            if (hci.Archetype.Id != Archetype.Id)
            {
                UIDesaturate d = hci.GetComponent<UIDesaturate>();
                if (d == null)
                {
                    d = hci.gameObject.AddComponent<UIDesaturate>();
                }
                d.SetDesaturation(1);
                
            }
            hci.GetComponent<UnityEngine.UI.Button>().interactable = false;
        }
    }

    /// <summary>
    /// Reverses DisableChangingArchetype: other heroes lose desaturation, and every hero button
    /// responds again.
    /// </summary>
    public void EnableChangingArchetype()
    {
        foreach (HeroCollectionItem hci in heroes.GetComponentsInChildren<HeroCollectionItem>())
        {
            if (hci.Archetype.Id != Archetype.Id)
            {
                UIDesaturate d = hci.GetComponent<UIDesaturate>();
                if (d == null)
                {
                    d = hci.gameObject.AddComponent<UIDesaturate>();
                }
                d.SetDesaturation(0);

            }
            hci.GetComponent<UnityEngine.UI.Button>().interactable = true;
        }
    }

    public void SetArchetype(Archetype a, bool edit_deck = true)
    {
        // Archetypes are compared by Id, with null treated as an empty Id. Passing the same
        // archetype again only opens deck editing, if edit_deck is set, and leaves filters and
        // sorting untouched.
        string current = Archetype == null ? string.Empty : Archetype.Id;
        string new_type = a == null ? string.Empty : a.Id;
        if (current == new_type)
        {
            if (Archetype != null)
            {
                if (edit_deck)
                {
                    EditDeck();
                }
            }
            return;
        }
        // Looks up the player's own instance by Id, so a different object with the same Id still
        // binds to the session's archetype.
        Archetype = a == null ? null : Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == a.Id);
        if (Archetype != null)
        {
            foreach (Transform t in deckList)
            {
                t.GetComponent<CardButtonProxy>().Destroy();
            }
            PopulateDeckList();
        }
        if (Archetype != null)
        {
            this.hero.Archetype = this.Archetype;
            this.heroBanner.sprite = Archetype.achetypeBanner;
            // Uses the archetype's first element as an index into ElementSprites, so the archetype
            // needs at least one element.
            this.heroPanel.color = SingletonConfig<CardManager>.Instance.ElementSprites[(int)Archetype.elements[0]].dungeonInfoColor;
            this.heroName.text = Archetype.archetypeName.Localise();
            this.heroName.color = Archetype.textColor;
            this.title.text = string.Format("{0}'s Cards".Localise("CM_HEROES_CARDS"), Archetype.archetypeName.Localise());
        }
        else
        {
            this.title.text = "CM_TITLE".Localise();
        }
        ResetToggles();
        RefreshFilteringAndSorting();
    }

    /// <summary>
    /// Setting the spares toggle on fires its listener, which calls SetFilter(All). The explicit
    /// call covers the case where the toggle was already on and fired nothing.
    /// </summary>
    private void ResetToggles()
    {
        sparesToggle.isOn = true;
        duplicatesToggle.isOn = false;
        magicToggle.isOn = false;
        mightToggle.isOn = false;
        skillToggle.isOn = false;
        SetFilter(Filter.All);
    }

    /// <summary>
    /// Moves to the next Sorting value and wraps at the end. Outside ChooseHero, Element is skipped
    /// by recursing: from Speed, Element is rejected, and the recursion wraps to Level. The
    /// recursion stops because Element is the only value skipped.
    /// </summary>
    public void SwitchSorting()
    {
        int nextEnum = Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList().IndexOf(currentSorting);
        nextEnum++;
        if (nextEnum >= Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList().Count)
        {
            nextEnum = 0;
        }
        currentSorting = Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList()[nextEnum];
        if (currentSorting == Sorting.Element && SM.CurrentState != "ChooseHero")
        {
            SwitchSorting();
        }
        else
        {
            RefreshFilteringAndSorting();
        }
        deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
        collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
    }

    /// <summary>
    /// Re-filtering and scroll reset happen only when the filter actually changes.
    /// </summary>
    public void SetFilter(Filter filter)
    {
        if (filter != this.currentFilter)
        {
            this.currentFilter = filter;
            RefreshFilteringAndSorting();
            deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
        }
    }

    /// <summary>
    /// Proxies whose card was removed are dropped. List.Sort is not stable, so ties fall back to
    /// each proxy's position in copy, which keeps the previous order. With initial_sort, that
    /// previous order is alphabetical by title.
    /// </summary>
    private void SortList(Transform card_list, bool initial_sort)
    {
        List<CardButtonProxy> card_list_items = card_list.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        card_list_items.RemoveAll(x => x.Content == null); // cards might have been destroyed
        if (initial_sort)
        {
            card_list_items.Sort((x, y) => string.Compare(x.Content.Title, y.Content.Title));
        }
        List<CardButtonProxy> copy = new List<CardButtonProxy>(card_list_items);
        card_list_items.Sort(
            delegate (CardButtonProxy x, CardButtonProxy y)
            {
                switch (this.currentSorting)
                {
                    case Sorting.New:
                        // Larger AddedTime sorts first. For example, for x at 300 and y at 100 the
                        // result is 100 - 300 = -200, so x comes first.
                        if (y.Content.AddedTime != x.Content.AddedTime)
                        {
                            return (int)(y.Content.AddedTime - x.Content.AddedTime);
                        }
                        else
                        {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                    case Sorting.Rarity:
                        // Higher rarity, level, evolution level and element values sort first.
                        // Speed sorts by fewest charge notches first.
                        if (y.Content.CardRarity != x.Content.CardRarity)
                        {
                            return (int)y.Content.CardRarity - (int)x.Content.CardRarity;
                        }
                        else
                        {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                    case Sorting.Level:
                        if (y.Content.Level != x.Content.Level)
                        {
                            return y.Content.Level - x.Content.Level;
                        }
                        else
                        {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                    case Sorting.EvoLevel:
                        if (y.Content.EvolutionLevel != x.Content.EvolutionLevel)
                        {
                            return y.Content.EvolutionLevel - x.Content.EvolutionLevel;
                        }
                        else
                        {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                    case Sorting.Speed:
                        if (x.Content.GetChargeNotches() != y.Content.GetChargeNotches())
                        {
                            return x.Content.GetChargeNotches() - y.Content.GetChargeNotches();
                        }
                        else
                        {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                    case Sorting.Element:
                        if (x.Content.CardElement != y.Content.CardElement)
                        {
                            return (int)y.Content.CardElement - (int)x.Content.CardElement;
                        }
                        else
                        {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                    default:
                        return copy.IndexOf(x) - copy.IndexOf(y);
                }
            }
        );
        // Writes the sorted order into sibling indexes, which sets the on-screen order in the
        // layout.
        for (int i = 0; i < card_list_items.Count; i++)
        {
            card_list_items[i].transform.SetSiblingIndex(i);
        }
    }

    private void FilterList(Transform card_list)
    {
        // Each pass below may hide a proxy that an earlier pass showed, so the last matching pass
        // decides.
        List<CardButtonProxy> child_proxies = card_list.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        child_proxies.RemoveAll(x => x.Content == null); // cards might have been destroyed

        // The deck-screen list ignores currentFilter. Everything is shown first, then narrowed by
        // the archetype checks below.
        if (card_list == deckScreenCollectionList)
        {
            child_proxies.ForEach(delegate (CardButtonProxy x) { x.gameObject.SetActive(true); });
        }

        if (card_list == collectionScreenCollectionList)
        {
            // Might shows melee cards, Magic shows magic cards, and Skill shows ranged cards.
            // Elemental shows cards matching the archetype's elements.
            switch (currentFilter)
            {
                case Filter.All:
                    child_proxies.ForEach(delegate (CardButtonProxy x) { x.gameObject.SetActive(true); });
                    break;
                case Filter.Might:
                    child_proxies.ForEach(delegate (CardButtonProxy x)
                    {
                        if (x.Content.archetypeClass == Archetype.Class.Melee)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Magic:
                    child_proxies.ForEach(delegate (CardButtonProxy x)
                    {
                        if (x.Content.archetypeClass == Archetype.Class.Magic)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Skill:
                    child_proxies.ForEach(delegate (CardButtonProxy x)
                    {
                        if (x.Content.archetypeClass == Archetype.Class.Ranged)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Duplicates:
                    child_proxies.ForEach(delegate (CardButtonProxy x)
                    {
                        if (Duplicates.Contains(x.Content))
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Attack:
                    child_proxies.ForEach(delegate (CardButtonProxy x)
                    {
                        if (x.Content.CardType == Card.ECardType.Attack)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Defence:
                    child_proxies.ForEach(delegate (CardButtonProxy x)
                    {
                        if (x.Content.CardType == Card.ECardType.Defense)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Neutral:
                    child_proxies.ForEach(delegate (CardButtonProxy x)
                    {
                        if (x.Content.CardElement == Card.ECardElement.Neutral)
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
                case Filter.Elemental:
                    child_proxies.ForEach(delegate (CardButtonProxy x)
                    {
                        if (Archetype.elements.Contains(x.Content.CardElement))
                        {
                            x.gameObject.SetActive(true);
                        }
                        else
                        {
                            x.gameObject.SetActive(false);
                        }
                    });
                    break;
            }
        }

        // On the deck screen, cards the archetype cannot equip and cards already in the current
        // deck are hidden.
        if (Archetype != null && card_list == deckScreenCollectionList)
        {
            child_proxies.ForEach(delegate (CardButtonProxy x)
            {
                if (!Archetype.CanEquip(x.Content))
                {
                    x.gameObject.SetActive(false);
                }
                else if (Archetype.Decks[CurrentDeckIndex].Contains(x.Content))
                {
                    x.gameObject.SetActive(false);
                }
            });
        }

        // Duplicates are always hidden on the deck screen. On the collection screen they show only
        // under the Duplicates filter, which hides all non-duplicates.
        child_proxies.ForEach(delegate (CardButtonProxy x)
        {
            if (Duplicates.Contains(x.Content))
            {
                if (currentFilter != Filter.Duplicates || card_list == deckScreenCollectionList)
                {
                    x.gameObject.SetActive(false);
                }
            }
        });
    }

    private void RefreshFilteringAndSorting()
    {
        // Removes any child without a proxy before filtering.
        foreach (Transform t in deckScreenCollectionList)
        {
            if (t.GetComponent<CardButtonProxy>() == null)
            {
                Destroy(t.gameObject);
            }
        }
        foreach (Transform t in collectionScreenCollectionList)
        {
            if (t.GetComponent<CardButtonProxy>() == null)
            {
                Destroy(t.gameObject);
            }
        }
        FilterList(collectionScreenCollectionList);
        FilterList(deckScreenCollectionList);
        SortList(deckScreenCollectionList, false);
        SortList(collectionScreenCollectionList, false);
        SortList(deckList, false);
        TextMeshProUGUI text = sortButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text != null)
        {
            // Builds the label key from the sort name, for example EvoLevel becomes
            // CM_SORTING_EVOLEVEL.
            text.text = string.Format("CM_SORTING_{0}", currentSorting.ToString().ToUpper()).Localise();
        }
        text = collectionSortButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text != null)
        {
            text.text = string.Format("CM_SORTING_{0}", currentSorting.ToString().ToUpper()).Localise();
        }
    }

    /// <summary>
    /// Returns same-Id duplicates, plus same-Id equipables that are not in decks, excluding the
    /// card itself. A legendary with a linked SR config also gets every collection card of that
    /// config that is not in a deck. The result is ordered by ascending evolution level, so the
    /// least evolved copies come first.
    /// </summary>
    public List<Card> GetDuplicatesForEvolution(Card card)
    {
        List<Card> dupes = Duplicates.FindAll(x => x.Id == card.Id);
        List<Card> inDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
        if (card.IsLegendary() && card.RelevantSRConfigId != null && !card.RelevantSRConfigId.Equals(string.Empty))
        {
            dupes.AddRange(Singleton<Session>.Instance.Player.Collection.FindAll(x => { return x.Id == card.RelevantSRConfigId && !inDecks.Contains(x); }));
        }
        dupes.AddRange(EquipableCards.FindAll(x => { return x.Id == card.Id && !inDecks.Contains(x) && x != card; }));
        dupes = dupes.OrderBy(x => x.EvolutionLevel).ToList();
        return dupes;
    }

    /// <summary>
    /// Offers fresh equipable cards of the rarity that are not in decks. It adds at most one
    /// duplicate per Id, and none for an Id already offered.
    /// </summary>
    public List<Card> GetCardsForCrafting(Card.ECardRarity rarity)
    {
        List<Card> inDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
        List<Card> options = EquipableCards.FindAll(x => x.CardRarity == rarity && x.EvolutionLevel == 0 && x.Level == 0 && x.Experience == 0 && !inDecks.Contains(x));
        foreach (Card c in Duplicates)
        {
            if (c.CardRarity == rarity && options.FindIndex(x => x.Id == c.Id) == -1)
            {
                options.Add(c);
            }
        }
        return options;
    }

    /// <summary>
    /// Counts this exact card, by reference, if it is equipable and outside decks, plus every
    /// duplicate sharing its Id.
    /// </summary>
    public int GetNumOwnedAndUsable(Card card)
    {
        List<Card> inDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
        return EquipableCards.FindAll(x => x == card && !inDecks.Contains(x)).Count + Duplicates.FindAll(x => x.Id == card.Id).Count;
    }

    /// <summary>
    /// Returns the first fresh collection card of the config that is not in a deck and whose
    /// PersistenceId is not in added_cards, or null if none qualifies. Adding each result's
    /// PersistenceId to added_cards gives distinct cards on repeated calls.
    /// </summary>
    public Card GetCardForCrafting(string configId, HashSet<string> added_cards)
    {
        List<Card> inDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
        int idx = Singleton<Session>.Instance.Player.Collection.FindIndex(x => x.Id == configId && x.Level == 0 && x.Experience == 0 && x.EvolutionLevel == 0 && !inDecks.Contains(x) && !added_cards.Contains(x.PersistenceId));
        if (idx > -1)
        {
            return Singleton<Session>.Instance.Player.Collection[idx];
        }
        return null;
    }
}
