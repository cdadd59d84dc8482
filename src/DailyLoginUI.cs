/*
 * Runs the daily-login calendar screen. A StateMachine component on the same object holds the
 * screen state ("Inactive", "Active", "Onboarding", "RewardPopUp"), and OnStateMachineStateChange
 * builds or tears down content on each transition. An ActivationController shows or hides the
 * calendar, the onboarding window and the reward pop-up from conditions on that state, and is
 * re-evaluated on every state change and every frame. On entering Active, the reward grid is
 * rebuilt from the DailyLogin config: one item per day marked past, current or future, a progress
 * count, the wildcard card with its claim button, and a scroll offset toward the current day.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using System;

public class DailyLoginUI : Singleton<DailyLoginUI>
{
    #region UI references

    /// <summary>
    /// Calendar root. Its Button component, if present, runs the same dismiss action as backButton.
    /// </summary>
    public GameObject ui;
    /// <summary>
    /// Viewport whose rect height decides whether the scrollbar is shown, and whose bounds decide
    /// whether today's item plays its effects.
    /// </summary>
    public GameObject rewardsScrollRect;
    public Scrollbar rewardsScrollbar;

    [Space(10)]
    public GameObject rewardsList;
    /// <summary>
    /// Each instance must carry a DailyLoginItem, or RefreshDailyRewards destroys it again.
    /// </summary>
    public GameObject rewardPrefab;

    [Space(10)]
    public Button backButton;

    [Space(10)]
    public GameObject cardContainer;
    public Button claimButton;

    [Space(10)]
    public TextMeshProUGUI progressText;
    public Image progressBar;

    [Space(10)]
    public RewardsReceivedUI rewardPopUp;
    public GameObject effects;
    public GameObject srCardPostion;

    [Space(10)]
    public GameObject onboardingWindow;
    public Button onboardingClaimNowButton;
    /// <summary>
    /// Receives the wildcard preview in the Onboarding state; CleanUpWildcard empties it when the
    /// screen goes Inactive.
    /// </summary>
    public GameObject srPreviewContainer;

    #endregion

    /// <summary>
    /// Destroyed in CleanUpWildcard whenever it is set.
    /// </summary>
    private GameObject awardedSRCard;

    private StateMachine _SM;

    /// <summary>
    /// Start registers a GameObject with a state condition here; activation.Update() is called on
    /// each state change and each frame.
    /// </summary>
    private ActivationController activation = new ActivationController();

    /// <summary>
    /// Key passed to the reward pop-up's GenerateUI and to ReceivedRewardsManager.Clear.
    /// </summary>
    public string rewardCategory = "daily_login";
    /// <summary>
    /// Only used to choose the scroll target in RefreshDailyRewards.
    /// </summary>
    public int numCols = 6;

    static UnityAction ccm;
    /// <summary>
    /// Cleared while the wildcard details window is open, which stops Update from switching today's
    /// effects on.
    /// </summary>
    private bool ShouldShowEffects = true;
    public DailyLoginUI()
    {
    }

    public StateMachine SM
    {
        get
        {
            return _SM;
        }
    }

    /// <summary>
    /// Caches the StateMachine; every state check and SendEvent in this class relies on it being on
    /// the same GameObject.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        _SM = GetComponent <StateMachine>();
    }

    public void Start()
    {
        // The calendar stays hidden while Inactive, in Onboarding, and while the player is in
        // fragments onboarding, whatever the state.
        activation.Add(ui, () => _SM.CurrentState != "Inactive" && _SM.CurrentState != "Onboarding" && !Singleton<Session>.Instance.Player.PlayerCurrentlyOnFragmentsOnboarding(), false);
        activation.Add(onboardingWindow, () => _SM.CurrentState == "Onboarding", false);
        activation.Add(rewardPopUp.gameObject, () => _SM.CurrentState == "RewardPopUp", false);
    }

    protected override bool Persistent
    {
        get
        {
            return false;
        }
    }

    #region Activation

    /// <summary>
    /// The dismiss action checks the claimed flag at click time, not bind time, so the same click
    /// claims an unclaimed day or closes the screen once claimed.
    /// </summary>
    public void Activate()
    {
        SetupDismissButtons(() => {
            if(SingletonConfig<DailyLogin>.Instance.CurrentDayAlreadyClaimed())
            {
                Deactivate();
            }
            else
            {
                GiveTodaysReward();
            }
        });

        ActivateFirstTime();
    }

    public bool IsActive()
    {
        // True for every state but Inactive, including Onboarding and RewardPopUp.
        return _SM.CurrentState != "Inactive";
    }

    void ActivateFirstTime()
    {
        Singleton<ConnectingUI>.Instance.Push();
        Singleton<ConnectingUI>.Instance.Pop();
        DoActivate();
    }

    public void DoActivate()
    {
        _SM.SendEvent("Activate");
    }

    public void Deactivate()
    {
        _SM.SendEvent("Deactivate");
        // Each deactivation also sends the onboarding manager a "Map" event.
        SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("Map");
    }

    /// <summary>
    /// Uses the current day as a child index. For example, day 3 with seven children stops effects
    /// on child 3; when the list has three or fewer children, nothing happens.
    /// </summary>
    void DeactivateEffectsTodaysReward()
    {
        int day = SingletonConfig<DailyLogin>.Instance.GetCurrentDay();
        if(rewardsList && rewardsList.transform.childCount > day)
        {
            var childDLI  = rewardsList.transform.GetChild(day).GetComponent<DailyLoginItem>();
            childDLI.DeactivateEffects();
        }
    }

    /// <summary>
    /// Effects are stopped before the state change, so the pop-up opens without the calendar
    /// highlight running behind it.
    /// </summary>
    public void ShowRewardPopUp()
    {
        effects.SetActive(false);
        rewardPopUp.title.text = StringExtension.Localise("DAILY_LOGIN_CALENDAR_TODAYS_REWARD");
        DeactivateEffectsTodaysReward();
        _SM.SendEvent("ShowRewardPopUp");
    }

    public void Back()
    {
        _SM.SendEvent("Back");
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Visibility is updated first so the new state's objects are active before their content
        // is rebuilt below.
        activation.Update();

        if(change.To == "Active")
        {
            if(change.From == "Onboarding")
            {
                // Coming back from Onboarding keeps the existing list and only toggles it off and
                // on, the same toggle Update does when the scroll rect becomes visible.
                rewardsList.gameObject.SetActive(false);
                rewardsList.gameObject.SetActive(true);
            }
            else
            {
                // Returning from the reward pop-up keeps the current wildcard card; every other
                // entry into Active recreates it.
                if(change.From != "RewardPopUp")
                {
                    RefreshWildcard();
                }

                RefreshDailyRewards();

                // Scrollbar
                float height = LayoutUtility.GetPreferredHeight(rewardsList.transform as RectTransform);
                // Example: a list preferring 900 units of height in a 600-unit viewport shows the
                // scrollbar; at 600 or less it is hidden.
                rewardsScrollbar.gameObject.SetActive(height > rewardsScrollRect.GetComponent<RectTransform>().rect.height);

                // The tease event is sent on every such entry into Active until the onboarding
                // manager records it as completed.
                if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("ShowCalendarLoginTease"))
                {
                    _SM.SendEvent("ShowCalendarLoginTease");
                }
            }
        }
        else if(change.To == "Onboarding")
        {
            SetupWildcardPreview();
        }
        else if(change.To == "Inactive")
        {
            // Going Inactive destroys the wildcard card, the preview, any awarded card and every
            // reward item, so the next activation starts empty.
            CleanUpWildcard();
            CleanUpDailyRewards();
        }
        else if(change.To == "RewardPopUp")
        {
            // The pop-up is built from the category before ReceivedRewardsManager clears it below;
            // reversing the order would leave nothing to show.
            rewardPopUp.GenerateUI(rewardCategory);

            // Closing the popup closes the calendar and hides the popup. If there are
            // duplicate cards and the fusion screen exists, the fusion screen then opens with
            // them.
            rewardPopUp.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() => {
                Deactivate();
                rewardPopUp.gameObject.SetActive(false);
                // The fusion screen is optional and only opens when the player has duplicates.
                if (Singleton<CardFusionUI>.Instance != null)
                {
                    if(Singleton<Session>.Instance.Player.Duplicates.Count > 0)
                    {
                        Singleton<CardFusionUI>.Instance.OpenFusionUI(Singleton<Session>.Instance.Player.Duplicates);
                    }
                }
            });

            Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);
        }
    }

    /// <summary>
    /// The scroll rect's active state is read before activation.Update, so a change from hidden to
    /// visible is detected in the same frame.
    /// </summary>
    void Update()
    {
        bool rewardsScrollRectOldValue = rewardsScrollRect.activeInHierarchy;
        activation.Update();

        if(!rewardsScrollRectOldValue && rewardsScrollRect.activeInHierarchy)
        {
            rewardsList.gameObject.SetActive(false);
            rewardsList.gameObject.SetActive(true);
        }

        // Today's effects are switched per frame only while the calendar is Active, effects are
        // allowed and today is unclaimed.
        if (_SM.CurrentState == "Active" && ShouldShowEffects && !SingletonConfig<DailyLogin>.Instance.CurrentDayAlreadyClaimed())
        {
            int day = SingletonConfig<DailyLogin>.Instance.GetCurrentDay();
            if (rewardsList && rewardsList.transform.childCount > day)
            {
                RectTransform childTransform = rewardsList.transform.GetChild(day).transform as RectTransform;
                RectTransform listTransform = rewardsList.transform as RectTransform;
                RectTransform scrollRectTransform = rewardsScrollRect.transform as RectTransform;

                // Item top relative to the viewport top, positive downward. Example: child y -450
                // and list y 200 give 250, which is inside a viewport 600 high, so effects play;
                // -100 or 700 would stop them.
                float childRelativePosY = -(childTransform.anchoredPosition.y + listTransform.anchoredPosition.y);

                DailyLoginItem childDLI  = rewardsList.transform.GetChild(day).GetComponent<DailyLoginItem>();
                if (childRelativePosY < 0 || childRelativePosY > scrollRectTransform.rect.height)
                {
                    childDLI.DeactivateEffects();
                }
                else
                {
                    childDLI.ActivateEffects();
                }
            }
        }

        if(_SM.CurrentState == "Inactive")
        {
            return;
        }
    }
    #endregion

    #region Wildcard
    /// <summary>
    /// The preview gets its own Button so tapping it opens the same details window as the calendar
    /// card.
    /// </summary>
    void SetupWildcardPreview()
    {
        var wildcard_prefab = InstantiateGO(SingletonConfig<DailyLogin>.Instance.wildcardReward, true, srPreviewContainer.transform);                     
        wildcard_prefab.AddComponent<Button>();
        wildcard_prefab.GetComponent<Button>().onClick.RemoveAllListeners();
        wildcard_prefab.GetComponent<Button>().onClick.AddListener(() => {
            ShowWildcardDetails(wildcard_prefab.GetComponent<Wildcard>());
        });                    
    }
    #endregion

    #region Buttons

    /// <summary>
    /// Listeners are replaced, not added, so repeated Activate calls never stack actions. The back
    /// button is only shown once today is claimed, which forces an unclaimed player to claim or tap
    /// the background.
    /// </summary>
    void SetupDismissButtons(Action action)
    {
        if(backButton != null)
        {
            backButton.onClick.RemoveAllListeners();
            backButton.onClick.AddListener(() => {
                action();
            });
            if(SingletonConfig<DailyLogin>.Instance.CurrentDayAlreadyClaimed())
            {
                backButton.gameObject.SetActive(true);
            }
            else
            {
                backButton.gameObject.SetActive(false);
            }
        }

        Button uiButton = ui.GetComponent<Button>();
        if(uiButton != null)
        {
            uiButton.onClick.RemoveAllListeners();
            uiButton.onClick.AddListener(() => {
                action();
            });
        }
    }

    /// <summary>
    /// Same replace-then-bind pattern as SetupDismissButtons, for the onboarding window's claim
    /// button and background.
    /// </summary>
    public void SetupOnboardingDismissButtons(Action action)
    {
        if(onboardingClaimNowButton != null)
        {
            onboardingClaimNowButton.onClick.RemoveAllListeners();
            onboardingClaimNowButton.onClick.AddListener(() => {
                action();
            });
        }

        Button onboardingUIButton = onboardingWindow.GetComponent<Button>();
        if(onboardingUIButton != null)
        {
            onboardingUIButton.onClick.RemoveAllListeners();
            onboardingUIButton.onClick.AddListener(() => {
                action();
            });
        }
    }

    #endregion

    #region Actions

    /// <summary>
    /// On the last day, claiming gives the rare wildcard instead of the daily reward. Refreshing
    /// the UI is left to the DailyLogin side or to state events.
    /// </summary>
    void GiveTodaysReward()
    {
        if (SingletonConfig<DailyLogin>.Instance.IsLastDay())
        {
            SingletonConfig<DailyLogin>.Instance.ClaimRareWildcardReward();
        }
        else
        {
            SingletonConfig<DailyLogin>.Instance.ClaimTodaysReward();
        }
    }

    #endregion

    #region Instantiation

    /// <summary>
    /// A container with zero or several children is left as is; only a single child is removed.
    /// Destroy is deferred until the end of the frame, so child counts taken later in the same
    /// frame still include it.
    /// </summary>
    void CleanUpWildcard()
    {
        if (cardContainer && cardContainer.transform.childCount == 1)
        {
            Destroy(cardContainer.transform.GetChild(0).gameObject);
        }

        if (awardedSRCard)
        {
            Destroy(awardedSRCard);
        }

        if (srPreviewContainer && srPreviewContainer.transform.childCount == 1)
        {
            Destroy(srPreviewContainer.transform.GetChild(0).gameObject);
        }
    }

    /// <summary>
    /// Destroying while iterating the transform works because Unity removes the objects only at the
    /// end of the frame.
    /// </summary>
    void CleanUpDailyRewards()
    {
        if (rewardsList)
        {
            foreach(Transform child in rewardsList.transform)
            {
                Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Active means full colour (desaturation 0), enabled, a UIPulse added and, when one wildcard
    /// card is present, a click that claims the rare wildcard. Inactive means desaturation 1,
    /// disabled and the pulse removed.
    /// </summary>
    void ChangeClaimButtonStatus(bool active)
    {
        UIDesaturate buttonDesaturate = claimButton.GetComponent<UIDesaturate>();

        float desaturatePercentage = 1f;
        bool toggle = false;

        if (active)
        {
            desaturatePercentage = 0f;
            toggle = true;

            if (cardContainer && cardContainer.transform.childCount == 1)
            {
                claimButton.onClick.RemoveAllListeners();
                claimButton.onClick.AddListener(() =>
                    {
                        SingletonConfig<DailyLogin>.Instance.ClaimRareWildcardReward();
                    });
            }
            claimButton.gameObject.AddComponent<UIPulse>();
        }
        else
        {
            Destroy(claimButton.gameObject.GetComponent<UIPulse>());
        }

        buttonDesaturate.SetDesaturation(desaturatePercentage);
        claimButton.enabled = toggle;
    }

    void RefreshWildcard()
    {
        // Without the DailyLogin config, the method logs and returns, leaving the previous card in
        // place.
        if (!SingletonConfig<DailyLogin>.Instance)
        {
            Debug.Log("ERROR! DailyLogin hasnt been instantiated");
            return;
        }
        CleanUpWildcard();

        var wildcard_prefab = InstantiateGO(SingletonConfig<DailyLogin>.Instance.wildcardReward, true, cardContainer.transform);
        wildcard_prefab.AddComponent<Button>();
        wildcard_prefab.GetComponent<Button>().onClick.RemoveAllListeners();
        wildcard_prefab.GetComponent<Button>().onClick.AddListener(() => {
            ShowWildcardDetails(wildcard_prefab.GetComponent<Wildcard>());
        });
    }

    /// <summary>
    /// Returns null when the reward cannot create an object, or when the object lacks RewardUI, in
    /// which case it is destroyed first. The background is hidden and the object is placed at its
    /// parent's origin.
    /// </summary>
    GameObject InstantiateGO(RewardContainer reward, bool large, Transform parent)
    {
        var rewardGo = reward.CreateRewardGO(true, large);
        if (!rewardGo)
        {
            return null;
        }

        var rewardUi = rewardGo.GetComponent<RewardUI>();

        if (!rewardUi)
        {
            Destroy(rewardGo);
            return null;
        }

        if (rewardUi.BG != null)
        {
            rewardUi.BG.gameObject.SetActive(false);
        }

        rewardGo.transform.SetParent(parent.transform, false);
        rewardGo.transform.localPosition = Vector3.zero;

        return rewardGo;
    }

    /// <summary>
    /// Days with no reward configured add nothing to the item.
    /// </summary>
    void InstantiateReward(int day, Transform parent)
    {
        var rewardContainer = SingletonConfig<DailyLogin>.Instance.GetReward(day);
        if (!rewardContainer)
        {
            return;
        }

        InstantiateGO(rewardContainer, false, parent);
    }

    public void RefreshDailyRewards()
    {
        if (!SingletonConfig<DailyLogin>.Instance)
        {
            Debug.Log("Error! DailyLogin hasn't been instantiated");
            return;
        }

        CleanUpDailyRewards();

        // Counts past days plus today when claimed, then the wildcard below. Example: day 4
        // unclaimed, wildcard unclaimed and 8 total rewards give "4 of 8" and a 0.5 fill.
        int claimedReward = 0;
        int currentDay = SingletonConfig<DailyLogin>.Instance.GetCurrentDay();
        RectTransform itemToShow = null;

        // Despite the name, this is an item index. Example: numCols 6, day 14 unclaimed gives 14 ≥
        // 12, so item 8 is scrolled to; otherwise item 0.
        int scrollBarStartRow = -1;
        if(currentDay >= numCols * 2 && !SingletonConfig<DailyLogin>.Instance.CurrentDayAlreadyClaimed())
        {
            scrollBarStartRow = currentDay - numCols;
        }
        else
        {
            scrollBarStartRow = 0;
        }

        for (int i = 0; i < SingletonConfig<DailyLogin>.Instance.GetNumDailyRewards(); i++)
        {
            var rewardGO = (GameObject)Instantiate(rewardPrefab);

            var dailyLoginItem = rewardGO.GetComponent<DailyLoginItem>();
            if (!dailyLoginItem)
            {
                Destroy(rewardGO);
            }
            else
            {
                rewardGO.transform.SetParent(rewardsList.transform, false);
                rewardGO.transform.localPosition = Vector3.zero;

                // Check if reward is past, current, or in the future

                // Past
                if (i < currentDay)
                {
                    // Past and claimed days always show their reward. Current and future days only
                    // show it on special days and otherwise keep the item's own default art
                    // (isOriginalReward).
                    InstantiateReward(i, dailyLoginItem.rewardContainer.transform);
                    dailyLoginItem.SetPastReward();
                    claimedReward++;
                }
                // Current
                else if (i == currentDay)
                {
                    if(SingletonConfig<DailyLogin>.Instance.CurrentDayAlreadyClaimed())
                    {
                        InstantiateReward(i, dailyLoginItem.rewardContainer.transform);
                        dailyLoginItem.SetPastReward();
                        claimedReward++;
                    }
                    else
                    {
                        // Add button
                        bool isOriginalReward = true;
                        if (SingletonConfig<DailyLogin>.Instance.IsSpecialRewardDay(i))
                        {
                            InstantiateReward(i, dailyLoginItem.rewardContainer.transform);
                            isOriginalReward = false;
                        }

                        // Days are shown 1-based, so index 0 is labelled day 1.
                        dailyLoginItem.SetCurrentReward(i + 1, isOriginalReward);

                        Button button = dailyLoginItem.GetComponentInChildren<Button>();
                        button.enabled = true;
                        // The listener goes onto a freshly created item, so no earlier listener
                        // can stack here.
                        button.onClick.AddListener(() => {
                            GiveTodaysReward();
                        });
                    }
                }
                // Future
                else
                { 
                    bool isOriginalReward = true;
                    if (SingletonConfig<DailyLogin>.Instance.IsSpecialRewardDay(i))
                    {
                        InstantiateReward(i, dailyLoginItem.rewardContainer.transform);
                        isOriginalReward = false;
                    }
                    dailyLoginItem.SetFutureReward(i + 1, isOriginalReward);
                }

                if(scrollBarStartRow == i)
                {
                    itemToShow = dailyLoginItem.gameObject.transform as RectTransform;
                }
            }
        }

        if(SingletonConfig<DailyLogin>.Instance.CurrentWildcardAlreadyClaimed())
        {
            claimedReward++;
        }

        progressText.text = string.Format(StringExtension.Localise("DAILY_LOGIN_CALENDAR_COLLECTED"), claimedReward, SingletonConfig<DailyLogin>.Instance.GetNumTotalRewards());
        progressBar.fillAmount = (float)claimedReward / (float)SingletonConfig<DailyLogin>.Instance.GetNumTotalRewards();

        // The claim button is only live on the last day, while the wildcard is unclaimed.
        ChangeClaimButtonStatus(SingletonConfig<DailyLogin>.Instance.IsLastDay() && !SingletonConfig<DailyLogin>.Instance.CurrentWildcardAlreadyClaimed());

        // scrollbar
        if (itemToShow != null)
        {
            // Forces layout so the new items have positions before they are measured; the second
            // call applies the moved list.
            Canvas.ForceUpdateCanvases();

            RectTransform list = rewardsList.gameObject.transform as RectTransform;
            // The list's position minus the target item's, both in scroll-rect space, less half
            // the item's size. Only y is applied, so the list keeps its horizontal place.
            Vector2 offset = (Vector2)rewardsScrollRect.transform.InverseTransformPoint(list.position) -
                       (Vector2)rewardsScrollRect.transform.InverseTransformPoint(itemToShow.position) -
                       itemToShow.sizeDelta / 2.0f;
            list.anchoredPosition = new Vector2(list.anchoredPosition.x, offset.y);

            Canvas.ForceUpdateCanvases();
        }
    }

    /// <summary>
    /// All three ways of closing (tapping the window, tap-to-continue, and onClose from the input
    /// manager) restore effects and destroy the window.
    /// </summary>
    void ShowWildcardDetails(Wildcard wildcard)
    {
        // Hides Today's Rewards effects
        DeactivateEffectsTodaysReward();
        ShouldShowEffects = false;

        var go = Instantiate(Globals.GetGlobals().wildcardDetailsWindow) as GameObject;
        go.transform.SetParent(this.transform, false);

        go.GetComponent<Button>().onClick.AddListener(() =>
            {
                ShouldShowEffects = true;
                Destroy(go);
            });

        go.GetComponent<WildCardDetails>().tapToContinue.onClick.AddListener(()=> {
            ShouldShowEffects = true;
            Destroy(go);
        });

        Singleton<ButtonInputManager>.Instance.AddUIToClose(go.GetComponent<WildCardDetails>());
        go.GetComponent<WildCardDetails>().onClose = ()=> {
            ShouldShowEffects = true;
            Destroy(go);           
        };
    }

    #endregion
}
