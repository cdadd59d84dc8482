/*
 * Displays one bounty as a card and tracks its countdown. Initialise attaches a Bounty instance as
 * Info, either a clone of the passed one or a new one from BountiesUI.BountyPrefab, and draws
 * every widget at once. Setters change Info and raise per-widget dirty flags, which Update
 * consumes once per frame. SetActive turns the card into a running bounty and adds a
 * RealtimeManager whose ticks call UpdateRemainingDuration. When the time reaches zero the collect
 * button appears and the timer component is removed. Taps open the bounty panel, and collecting
 * passes BountyId to BountyManager.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;

public class BountyButton : MonoBehaviour
{
    public TextMeshProUGUI                  Title;
    public TextMeshProUGUI                  Subtitle;
    public List<GameObject>                 Elements;
    public RectTransform                    HeroesRequiredLayout;
    public List<GameObject>                 HeroesRequired;
    public GameObject                       Rarity;
    public Image                            RewardImage;
    public TextMeshProUGUI                  RewardAmount;
    public TextMeshProUGUI                  TimeRemaining;
    public GameObject                       Alert;
    public Button                           CollectButton;
    public GameObject                       FillBar;
    public GameObject                       CompletedTick;
    public GameObject                       CompletedBar;

    /// <summary>
    /// Per-widget redraw flags consumed by Update; they start true so the first frame after Info is
    /// assigned draws every widget.
    /// </summary>
    private bool                            ElementsAreDirty = true;
    private bool                            NumberOfHeroesIsDirty = true;
    private bool                            RarityIsDirty = true;
    private bool                            TitleIsDirty = true;
    private bool                            SubtitleIsDirty = true;
    private bool                            RewardAmountIsDirty = true;
    private bool                            DurationIsDirty = true;
    /// <summary>
    /// Only UpdateRemainingDuration raises this flag; SetDirty leaves it alone, so Update redraws
    /// the bar only while a countdown ticks.
    /// </summary>
    private bool                            BarFillIsDirty = false;
    private RealtimeManager                 TimeManager;
    /// <summary>
    /// Seconds left on the bounty; feeds both the time label and the fill ratio against
    /// Info.Duration.TimeInSeconds.
    /// </summary>
    private long                            RemainingDuration = 0;
    /// <summary>
    /// Chooses the subtitle mode: false builds the heroes-wanted text from the hero count, true
    /// shows Info.Subtitle, which SetActive replaces with the loot-chance line.
    /// </summary>
    private bool                            IsActiveBounty = false;
    /// <summary>
    /// Upper bound for SetNumberOfHeroesRequired, matching the one to three portrait layouts in
    /// UpdateHeroPortraits.
    /// </summary>
    private static int                      MaximumAllowedHeroes = 3;

    private Button                          SelfButton;

    public bool                             IsInitialised { get; private set; }
    public string                           BountyId { get { return (Info != null) ? Info.Id : null; } }
    public Bounty                           Info { get; private set; }

    void Start()                            { IsInitialised = false; }

    void Update()
    {
        // Info stays null until an Initialise overload runs, and every redraw method dereferences
        // it.
        if (Info == null)
            return;

        // Each flag is cleared right after its redraw, so a widget is redrawn once per frame
        // however many setters ran since the last Update.
        if (ElementsAreDirty)
        {
            UpdateElements();
            ElementsAreDirty = false;
        }

        if (RarityIsDirty)
        {
            UpdateRarity();
            RarityIsDirty = false;
        }

        if (NumberOfHeroesIsDirty)
        {
            UpdateHeroPortraits();
            NumberOfHeroesIsDirty = false;
        }

        if (TitleIsDirty)
        {
            UpdateTitle();
            TitleIsDirty = false;
        }

        if (RewardAmountIsDirty)
        {
            UpdateReward();
            RewardAmountIsDirty = false;
        }

        if (SubtitleIsDirty)
        {
            UpdateSubtitle();
            SubtitleIsDirty = false;
        }

        if (DurationIsDirty)
        {
            UpdateDuration();
            DurationIsDirty = false;
        }

        if (BarFillIsDirty)
        {
            UpdateBarFill();
            BarFillIsDirty = false;
        }
    }

    /// <summary>
    /// Redraws every widget in one pass, including the bar fill that the Initialise overloads do
    /// not draw.
    /// </summary>
    private void UpdateUI()
    {
        UpdateReward();
        UpdateTitle();
        UpdateRarity();
        UpdateHeroPortraits();
        UpdateSubtitle();
        UpdateElements();
        UpdateDuration();
        UpdateBarFill();
    }

    private void UpdateReward()
    {
        // The reward type's enum value indexes the small icon array, and the number shown is the
        // basic reward's baseAmountOffset.
        RewardImage.sprite = SingletonConfig<Globals>.Instance.rewardSmallIcons[(int)Info.GuaranteedReward.basicReward.rewardType];
        RewardAmount.text = Info.GuaranteedReward.basicReward.baseAmountOffset.ToString();
    }

    private void UpdateTitle()
    {
        Title.text = Info.Title.Localise();
    }

    private void UpdateRarity()
    {
        // Rarity runs 1 to 5 (see SetRarity), so it is shifted to a zero-based index: rarity 3
        // picks rewardRarityIcons[2].
        Image raritySprite = Rarity.GetComponent<Image>();
        if (raritySprite)
            raritySprite.sprite = SingletonConfig<Globals>.Instance.rewardRarityIcons[Info.Rarity - 1];
    }

    private void UpdateHeroPortraits()
    {
        // Shows every portrait, positions the first ones for the required count, then hides those
        // past that count; with count 2 and three portraits, index 2 ends hidden.
        for (int i = 0; i < HeroesRequired.Count; ++i)
        {
            HeroesRequired[i].SetActive(true);
        }

        // Two portraits sit diagonally at (-76, 19) and (76, -19). For three, index 2 takes the
        // upper-left slot, index 1 the centre and index 0 the lower-right. Counts outside 1 to 3
        // keep their previous positions.
        switch (Info.NumberOfHeroesRequired)
        {
            case 1:
                RectTransform rt0 = HeroesRequired[0].transform as RectTransform;
                rt0.anchoredPosition = Vector2.zero;
            break;
            case 2:
                {
                    RectTransform rt1 = HeroesRequired[0].transform as RectTransform;
                    rt1.anchoredPosition = Vector2.zero;
                    rt1.anchoredPosition = new Vector2(-76.0f, 19.0f);
                    RectTransform rt2 = HeroesRequired[1].transform as RectTransform;
                    rt2.anchoredPosition = Vector2.zero;
                    rt2.anchoredPosition = new Vector2(76.0f, -19.0f);
                }
            break;
            case 3:
                {
                    RectTransform rtA = HeroesRequired[2].transform as RectTransform;
                    rtA.anchoredPosition = Vector2.zero;
                    rtA.anchoredPosition = new Vector2(-76.0f, 19.0f);
                    RectTransform rtB = HeroesRequired[1].transform as RectTransform;
                    rtB.anchoredPosition = Vector2.zero;
                    RectTransform rtC = HeroesRequired[0].transform as RectTransform;
                    rtC.anchoredPosition = Vector2.zero;
                    rtC.anchoredPosition = new Vector2(76.0f, -19.0f);
                }
            break;
        }

        for (int i = Info.NumberOfHeroesRequired; i < HeroesRequired.Count; ++i)
        {
            HeroesRequired[i].SetActive(false);
        }
    }

    private void UpdateSubtitle()
    {
        if (!IsActiveBounty)
        {
            // The localised string is a format pattern that takes the hero count; counts above 1
            // use the plural key, so 3 gives the HEROES_WANTED text with 3 inserted.
            string suffix = (Info.NumberOfHeroesRequired > 1) ? "DAILY_LOGIN_BOUNTIES_HEROES_WANTED".Localise() : "DAILY_LOGIN_BOUNTIES_HERO_WANTED".Localise();
            string subtitle = string.Format(suffix, Info.NumberOfHeroesRequired);
            Subtitle.text = subtitle;
        }
        else
        {
            Subtitle.text = Info.Subtitle;
        }
    }

    private void UpdateElements()
    {
        // Same show, fill, hide pattern as the portraits: icons beyond the number of widgets are
        // dropped, and widgets past Info.Elements.Count are hidden.
        for (int i = 0; i < Elements.Count; ++i)
        {
            Elements[i].SetActive(true);
        }

        for (int i = 0; i < Info.Elements.Count && i < Elements.Count; ++i)
        {
            Sprite spriteElement = SingletonConfig<CardManager>.Instance.GetElementIcon(Info.Elements[i]);
            Elements[i].GetComponent<Image>().sprite = spriteElement;
        }

        for (int i = Info.Elements.Count; i < Elements.Count; ++i)
        {
            Elements[i].SetActive(false);
        }
    }

    private void UpdateDuration()
    {
        // Seconds are cast to int and rendered with the constant TimeSpan format; 356400 seconds
        // becomes 4.03:00:00.
        System.TimeSpan ts = new System.TimeSpan(0, 0, (int)RemainingDuration); 
        TimeRemaining.text = string.Format("{0:c}", ts);
    }

    private void UpdateBarFill()
    {
        if (FillBar)
        {
            Image fillImage = FillBar.GetComponent<Image>();
            // The fill grows as time runs out: 90 seconds left of a 360 second bounty gives 1 -
            // 0.25 = 0.75.
            if (fillImage)
                fillImage.fillAmount = 1-(float)RemainingDuration / Info.Duration.TimeInSeconds;
        }
    }

    private void RegisterButton()
    {
        SelfButton = gameObject.GetComponent<Button>();
        if (SelfButton)
        {
            // Listeners are cleared first, so repeated initialisation does not stack several
            // HandleClicked listeners.
            SelfButton.onClick.RemoveAllListeners();
            SelfButton.onClick.AddListener(HandleClicked);
        }
    }

    public void Initialise()
    {
        // Builds a Bounty from BountyPrefab when none is attached, then overwrites it with fixed
        // sample values: three heroes, rarity 3, three elements and 4.125 days (356400 seconds).
        // Widgets are drawn now and again on the next Update through SetDirty.
        IsActiveBounty = false;
        IsInitialised = true;
        if (Info == null)
        {
            GameObject bountyPanelPrefab = Singleton<BountiesUI>.Instance.BountyPrefab;
            Info = Instantiate(bountyPanelPrefab.GetComponent<Bounty>());
            Info.transform.SetParent(transform);
        }
        Info.Title = "I NEED A TITLE!";
        Info.NumberOfHeroesRequired = 3;
        Info.Subtitle = "3 Heroes Wanted!";
        Info.Rarity = 3;
        Info.Elements = new List<Card.ECardElement>() { Card.ECardElement.Air, Card.ECardElement.Fire, Card.ECardElement.Spirit };
        Info.Duration.Timeframe = System.TimeSpan.FromSeconds(4.125 * 86400);
        SetDirty();
        RegisterButton();
        Alert.SetActive(true);
        if (CompletedBar)
            CompletedBar.SetActive(false);
        if (CompletedTick)
            CompletedTick.SetActive(false);
        // The countdown starts full; the bar fill is not drawn here, so it first updates in
        // SetActive or on a tick.
        RemainingDuration = Info.Duration.TimeInSeconds;
        UpdateReward();
        UpdateTitle();
        UpdateRarity();
        UpdateHeroPortraits();
        UpdateSubtitle();
        UpdateElements();
        UpdateDuration();
    }

    public void Initialise(Bounty info , bool isButton = true)
    {
        IsActiveBounty = false;
        IsInitialised = true;

        if (info == null)
        {
            GameObject bountyPanelPrefab = Singleton<BountiesUI>.Instance.BountyPrefab;
            Info = Instantiate(bountyPanelPrefab.GetComponent<Bounty>());
            Info.transform.SetParent(transform);
        }
        else
        { 
            // Instantiate clones the passed bounty, so later setters edit this card's copy rather
            // than the caller's object.
            Info = Instantiate(info);
            Info.transform.SetParent(transform);
        }
            

        SetDirty();


        // With isButton false the card is display-only: no click listener is added, its Button
        // component is disabled and the alert is hidden.
        if (isButton)
        {
            RegisterButton();
        }
        else
        {
            Button button = GetComponent<Button>();
            if (button)
                button.enabled = false;
            Alert.SetActive(false);
        }

        // The collect button and completion markers start hidden; SetActive or the countdown
        // reaching zero shows them.
        if (CollectButton)
        {
            CollectButton.gameObject.SetActive(false);
        }
        if (CompletedBar)
            CompletedBar.SetActive(false);
        if (CompletedTick)
            CompletedTick.SetActive(false);

        RemainingDuration = Info.Duration.TimeInSeconds;
        UpdateReward();
        UpdateTitle();
        UpdateRarity();
        UpdateHeroPortraits();
        UpdateSubtitle();
        UpdateElements();
        UpdateDuration();
    }

    private void HandleClicked()
    {
        Singleton<BountiesUI>.Instance.OpenBountyPanel(Info);
    }

    private void SetDirty()
    {
        // Flags a UI update at the next call of Update
        ElementsAreDirty = true;
        NumberOfHeroesIsDirty = true;
        RarityIsDirty = true;
        TitleIsDirty = true;
        SubtitleIsDirty = true;
        RewardAmountIsDirty = true;
        DurationIsDirty = true;
    }

    public void SetTitle(string title)
    {
        Info.Title = title;
        TitleIsDirty = true;
    }

    public void SetElements(List<Card.ECardElement> elements)
    {
        Info.Elements = elements;
        ElementsAreDirty = true;
    }

    public void SetRarity(int rarity)
    {
        // Clamped to 1..5 because UpdateRarity subtracts one to index the icon array; 7 becomes 5
        // and 0 becomes 1.
        Info.Rarity = Mathf.Clamp(rarity, 1, 5);
        RarityIsDirty = true;
    }

    public void SetNumberOfHeroesRequired(int count)
    {
        // Clamped to 1..3 so the count always matches a layout case in UpdateHeroPortraits; 0
        // becomes 1 and 5 becomes 3.
        Info.NumberOfHeroesRequired = Mathf.Clamp(count, 1, BountyButton.MaximumAllowedHeroes);
        NumberOfHeroesIsDirty = true;
    }

    public void SetSubtitle(string text)
    {
        Info.Subtitle = text;
        SubtitleIsDirty = true;
    }

    public void SetDuration(long time)
    {
        // Only the seconds left change; the bar's total still comes from Info.Duration.
        RemainingDuration = time;
        DurationIsDirty = true;
    }

    public void SetActive(List<string> archetypeIds, long remainingTime, int bonusLootPercentage)
    {
        // Switches the card to a running bounty. The subtitle becomes the loot chance, portraits
        // show the assigned heroes' archetype icons, and the countdown starts unless time has
        // already run out.
        IsActiveBounty = true;

        // Zero or negative time means the bounty is finished; it is shown as 0 seconds with the
        // collect button.
        bool completed = (remainingTime <= 0);
        // Remaining duration
        if (completed)
        {
            remainingTime = 0;
        }
        RemainingDuration = remainingTime;

        // Percentage
        Info.Subtitle = "DAILY_LOGIN_BOUNTIES_CHANCE_OF_LOOT".Localise() + " " + (bonusLootPercentage) + "%";

        // Heroes
        for (int i = 0; i < archetypeIds.Count && i < HeroesRequired.Count; ++i)
        {
            // Only the first min(ids, portraits) portraits get icons, each archetype looked up by
            // its id in the config resources.
            Archetype archetype = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Archetype>(archetypeIds[i]);
            Image archetypeIcon = HeroesRequired[i].GetComponent<Image>();
            if (archetypeIcon)
                archetypeIcon.sprite = archetype.archetypeIcon;
        }

        // Alert
        Alert.SetActive(false);

        // Collect button
        CollectButton.gameObject.SetActive(completed);
        // Clearing before adding makes HandleCollectClicked fire once per click even if SetActive
        // runs again.
        if(completed)
        {
            CollectButton.onClick.RemoveAllListeners();
            CollectButton.onClick.AddListener(HandleCollectClicked);
            TimeRemaining.gameObject.SetActive(false);


            if (CompletedBar)
                CompletedBar.SetActive(true);
            if (CompletedTick)
                CompletedTick.SetActive(true);

        }

        // Start tick update
        if (!completed)
        {
            // Drawn immediately so the card shows current values before the first tick arrives.
            UpdateBarFill();
            UpdateDuration();
            // Adds a RealtimeManager only when none is running, so repeated calls reuse one timer.
            if (TimeManager == null)
            {
                TimeManager = gameObject.AddComponent<RealtimeManager>();
                TimeManager.Add(UpdateRemainingDuration);
            }
        }

        // Raised last so the next Update redraws the subtitle and portraits in active mode; the
        // bar fill flag is left to the tick.
        SetDirty();
    }

    private void UpdateRemainingDuration(int elapsedSeconds)
    {
        // Tick callback from RealtimeManager with the seconds since the last tick; it lowers the
        // counter and marks the label and bar for the next Update.
        RemainingDuration -= elapsedSeconds;

        DurationIsDirty = true;
        BarFillIsDirty = true;
        // At zero the card switches to completed: the count is clamped to 0, the first child
        // UIDesaturate is cleared, the timer label gives way to the collect button and completion
        // markers, and the bar fills to 1.
        if (RemainingDuration <= 0)
        {
            RemainingDuration = 0;
            UIDesaturate satComp = GetComponentInChildren<UIDesaturate>();
            if (satComp)
            satComp.SetDesaturation(0.0f);
            CollectButton.gameObject.SetActive(true);
            CollectButton.onClick.RemoveAllListeners();
            CollectButton.onClick.AddListener(HandleCollectClicked);
            TimeRemaining.gameObject.SetActive(false);

            if (CompletedBar)
                CompletedBar.SetActive(true);
            if (CompletedTick)
                CompletedTick.SetActive(true);

            UpdateBarFill();

            // Removing the RealtimeManager stops further ticks; once the destroy takes effect
            // Unity's null check treats TimeManager as null, so a later SetActive with time left
            // adds a fresh timer.
            RealtimeManager rtMngr = this.gameObject.GetComponent<RealtimeManager>();
            if(rtMngr)
            Destroy(rtMngr);
            SetDirty();
        }
    }

    private void HandleCollectClicked()
    {
        // Made non-interactable first so a second tap cannot send another collect request for this
        // BountyId.
        CollectButton.interactable = false;
        SingletonConfig<BountyManager>.Instance.CollectBounty(BountyId);
    }
}
