/*
 * Drives the bounties screen. When opened it builds a scrolling list of bounty cards from the
 * bounty manager's data. The player picks a bounty and a team in the team-order window, and the
 * screen tracks a bonus-loot percentage as heroes are added and removed. On dispatch it sends a
 * begin_bounty command to the server. An ActivationController, filled in Start and re-run each
 * Update and on state-machine changes, shows or hides panels from predicates over the state
 * machine, the team window and VIP time. ShowUI pulls fresh data and then calls Open, while Close
 * and ClearUI destroy the cards and reset the bonus loot.
 */
using static DungeonFlow;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class BountiesUI : Singleton<BountiesUI>
{
    /// <summary>
    /// Each registered object's active state follows its predicate whenever Update is called on it,
    /// here every frame and on every state-machine change.
    /// </summary>
    private ActivationController ActivationController = new ActivationController();

    public GameObject UI;
    public GameObject BountyList;
    public GameObject BountyScrollRect;
    public GameObject ChooseTeamPanel;
    public RectTransform ChooseTeamLayout;
    public GameObject ChosenBounty;
    public GameObject BountyButtonPrefab;
    public GameObject BountyPrefab;
    public GameObject ClearedBountiesButtonPrefab;
    public StateMachine StateMachine;
    public Button BackButton;
    public Button DispatchButton;
    public Button DimmerButton;
    public GameObject BonusLootLevel;
    public TMPro.TextMeshProUGUI BonusLootLevelText;
    public TMPro.TextMeshProUGUI NewBountiesTimerText;
    public TMPro.TextMeshProUGUI NewBountiesText;
    public GameObject GuaranteedRewardsReceivedUIPrefab;
    public GameObject BonusRewardsReceivedUIPrefab;
    public GameObject EmptyBonusRewardsReceivedUIPrefab;
    public Button MoreLootButton;
    public GameObject bonusLootOn;

    /// <summary>
    /// Both category strings are passed to RewardsReceivedUI.GenerateUI and to
    /// ReceivedRewardsManager.Clear, so the two calls must use the same value for a screen's
    /// rewards to be cleared.
    /// </summary>
    public const string GuaranteedRewardCategory = "bounties";
    public const string BonusRewardCategory = "bounties_bonus";

    public bool IsOpen { get; private set; }

    /// <summary>
    /// The level part is a running sum, raised or lowered by one hero's boost at a time. The
    /// elemental part is recomputed from the whole team on each change. BonusLootPercentage is
    /// their sum plus any video bonus, and it is the only value drawn.
    /// </summary>
    private int BonusLootLevelPercentage;
    private int BonusLootElementalPercentage;
    private int BonusLootPercentage;

    public string BonusLootVideoBountyId { get; private set; }
    /// <summary>
    /// Starts true so the first Update with the team window open draws the bar and text.
    /// </summary>
    private bool BonusLootIsDirty = true;

    /// <summary>
    /// Cleared when a bounty panel opens or ClearArchetypes runs, and passed whole to the elemental
    /// boost calculation.
    /// </summary>
    List<Archetype> Archetypes; // Stores a reference of the current list of Heroes
    /// <summary>
    /// Cards built by Open, in the order they were parented; GetFirstBountyCard reads the first.
    /// </summary>
    private List<GameObject> CurrentBountyCards = new List<GameObject>();

    protected override bool Persistent { get { return false; } }

    protected override void Awake()
    {
        base.Awake();
        StateMachine = GetComponent<StateMachine>();
        Archetypes = new List<Archetype>();
        IsOpen = false;
    }

    /// <summary>
    /// Stores the chosen bounty's id in BonusLootVideoBountyId, zeroes the master volume and
    /// reports the ad start to analytics and the quest manager. No bonus percentage is added here.
    /// </summary>
    public void MoreLoot()
    {
        var bounty = ChosenBounty.GetComponent<BountyButton>();
        if (bounty != null)
        {
            BonusLootVideoBountyId = bounty.Info.Id;
        }

        Singleton<Session>.Instance.Player.MasterVolume = 0;
        Analytics.OnBountiesAdStarts();
        SingletonConfig<QuestManager>.Instance.OnBonusLootActivated();
    }

    /// <summary>
    /// Predicate for MoreLootButton. It returns false while VIP time remains, and true when the
    /// team window is open and the chosen bounty's id is not yet in the watched-video set.
    /// </summary>
    public bool CanShowBonusLootButton()
    {
        var vip = SingletonConfig<Shop>.Instance.GetComponent<VIP>();
        if (vip.SecondsLeft > 0)
        {
            return false;
        }

        bool isOnTeamSelection = true;

        var bountyButton = ChosenBounty.GetComponent<BountyButton>();

        string bountyId = null;
        if (bountyButton != null)
        {
            bountyId = bountyButton.BountyId;
        }

        if (isOnTeamSelection &&
            Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() &&
            bountyId != null &&
            !SingletonConfig<BountyManager>.Instance.BountyIdsWithBonusVideoWatched.Contains(bountyId))
        {
            return true;
        }

        return false;
    }

    void Start()
    {
        ActivationController.Add(
            ChooseTeamPanel.gameObject,
            () => Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen());

        ActivationController.Add(
            BountyScrollRect,
            () => StateMachine.CurrentState == "Active" && 
                    !Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen());

        // The root UI stays visible in every state but "Inactive", and is hidden while the card
        // opening UI is active.
        ActivationController.Add(
           UI,
           () => StateMachine.CurrentState != "Inactive" &&
                 !CardOpeningUI.IsActive(), true);

        ActivationController.Add(
            MoreLootButton.gameObject,
            CanShowBonusLootButton);

        // The countdown is shown only while time remains until new bounties and the onboarding
        // manager returns no BountyIntro step. NewBountiesText below uses the same test.
        ActivationController.Add(
            NewBountiesTimerText.gameObject,
            () => {
                return SingletonConfig<BountyManager>.Instance != null &&
                    SingletonConfig<BountyManager>.Instance.TimeUntilNewBounties > 0 &&
                    SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.BountyIntro>() == null;
            });

        ActivationController.Add(
            NewBountiesText.gameObject,
            () => {
                return SingletonConfig<BountyManager>.Instance != null &&
                    SingletonConfig<BountyManager>.Instance.TimeUntilNewBounties > 0 &&
                    SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.BountyIntro>() == null;
            });

        // This VIP indicator shows in the team window exactly when the More Loot button's VIP
        // check hides it.
        ActivationController.Add(
            bonusLootOn,
            () => {
                var shop = SingletonConfig<Shop>.Instance.GetComponent<VIP>();
                return Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && shop.SecondsLeft > 0;
            });

        LayoutGroup scrollListLayoutGroup = BountyList.GetComponent<LayoutGroup>();
        if (scrollListLayoutGroup)
        {
            var canvasRect = Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransform;
            // Extra width beyond 2048 is split between both sides. For example, a width of 2436
            // gives (2436 - 2048) / 2 = 194 added to each side, and a narrower canvas gives a
            // negative value that reduces the padding.
            int oneSides = (int)((canvasRect.rect.width - 2048) / 2);

            scrollListLayoutGroup.padding.left += oneSides;
            scrollListLayoutGroup.padding.right += oneSides;
        }

        // Leaves Dispatch as the only script-added click handler, so it cannot run twice per
        // click.
        DispatchButton.onClick.RemoveAllListeners();
        DispatchButton.onClick.AddListener(Dispatch);

        BonusLootPercentage = 0;
        BonusLootElementalPercentage = 0;
        BonusLootLevelPercentage = 0;
        IsOpen = false;
    }

    void Update()
    {
        // The active state is sampled before and after the controller runs to catch the frame on
        // which the scroll view becomes visible.
        var wasActive = BountyScrollRect.activeInHierarchy;

        ActivationController.Update();

        var isActive = BountyScrollRect.activeInHierarchy;
        if (!wasActive && isActive)
        {
            // Turning BountyList off and on again makes its components run their disable and
            // enable callbacks on the frame the list reappears.
            BountyList.gameObject.SetActive(false);
            BountyList.gameObject.SetActive(true);
        }

        // A dirty flag set while the team window is closed waits until it opens, so the display is
        // redrawn only there.
        if (BonusLootIsDirty && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            UpdateBonusLoot();
            BonusLootIsDirty = false;
        }
    }

    /// <summary>
    /// With the team window open, Back only closes that window and the list stays. Otherwise Close
    /// runs 0.25 s later through Invoke by method name, so renaming Close would break this call
    /// without a compile error.
    /// </summary>
    public void Back()
    {
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
        }
        else
        {
            Invoke("Close", 0.25f);
        }
    }

    /// <summary>
    /// Open runs in the pull callback, so the cards are built from the pulled data. The position
    /// reset below runs right away, before Open.
    /// </summary>
    public void ShowUI()
    {
        // Pull to update the new bounty information
        SingletonConfig<BountyManager>.Instance.Pull(delegate {
            this.Open();
        });

        //Hack: reset the x position, which can end up somewhere random when entering from FEQuesting
        var p = BountyList.transform.position;
        p.x = 0;
        BountyList.transform.position = p;
    }

    /// <summary>
    /// Returns null for an empty list as well, which is the case when only the cleared-bounties
    /// card was built, because that card is not recorded.
    /// </summary>
    public GameObject GetFirstBountyCard()
    {
        if (this.CurrentBountyCards != null)
        {
            return this.CurrentBountyCards.FirstOrDefault();
        }
        return null;
    }

    /// <summary>
    /// Open does not destroy existing children of BountyList, so callers run ClearUI or Close
    /// first, as Dispatch does before ShowUI.
    /// </summary>
    public void Open()
    {
        IsOpen = true;

        CurrentBountyCards.Clear();

        ResetBonusLoot();

        // The state machine is activated before any card exists, so the activation predicates see
        // the "Active" state immediately.
        GetComponent<StateMachine>().SendEvent("Activate");
        if (SingletonConfig<BountyManager>.Instance.HasAnyBountiesToShow)
        {
            // We have some active bounties
            List<Bounty.ActiveBountyData> activeBounties = new List<Bounty.ActiveBountyData>(SingletonConfig<BountyManager>.Instance.ActiveBounties);

            // Remove Finished Bounties from the Active Bounties list
            activeBounties.RemoveAll(x => 
            {
                // RemoveAll drops entries with time left. Afterwards activeBounties holds only
                // finished ones, with zero or negative remaining time, and these go at the top.
                long remainingTime = 0;
                SingletonConfig<BountyManager>.Instance.TryCalculateRemainingTime(x.bountyId, x.startTime, out remainingTime);
                return remainingTime > 0;
            });

            // Add the finished bounties to the top list
            foreach (Bounty.ActiveBountyData activeBounty in activeBounties)
            {
                var AssignedBountyGameObject = GameObject.Instantiate(BountyButtonPrefab);
                AssignedBountyGameObject.transform.SetParent(BountyList.transform, false);

                CurrentBountyCards.Add(AssignedBountyGameObject);

                Bounty bountyConfig = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Bounty>(activeBounty.bountyId);
                var assignedBountyButton = AssignedBountyGameObject.GetComponent<BountyButton>();
                if (assignedBountyButton)
                {
                    // Remaining time is end minus server time. For example, a start of 1000 with a
                    // duration of 3600 at server time 4700 gives 4600 - 4700 = -100, so the bounty
                    // counts as finished.
                    long bountyDurationSeconds = (long)bountyConfig.Duration.TimeInSeconds;
                    long bountyEndTime = activeBounty.startTime + bountyDurationSeconds;
                    long remainingTime = bountyEndTime - SingletonConfig<BountyManager>.Instance.ServerTimeSeconds;

                    bool finished = remainingTime <= 0;

                    // Initialise the Button like an Available bounty and then set active
                    // in order to keep the original code (Initialise and SetActive)
                    assignedBountyButton.Initialise(bountyConfig, false);
                    assignedBountyButton.SetActive(activeBounty.archetypeIds, remainingTime, activeBounty.bonusLootPercentage);

                    var desaturator = AssignedBountyGameObject.GetComponentInChildren<UIDesaturate>();
                    if (desaturator)
                    {
                        // Finished cards get desaturation 0 and running ones get 1.
                        desaturator.SetDesaturation(finished ? 0 : 1);
                    }
                }
            }

            // Create the Available Bounties
            foreach (Bounty bountyConfig in SingletonConfig<BountyManager>.Instance.AvailableBounties)
            {
                // Available bounties follow the finished ones and are initialised with true, where
                // assigned cards pass false and then call SetActive.
                var AvailableBountyGameObject = GameObject.Instantiate(BountyButtonPrefab);
                AvailableBountyGameObject.transform.SetParent(BountyList.transform, false);

                CurrentBountyCards.Add(AvailableBountyGameObject);

                var availableBountyButton = AvailableBountyGameObject.GetComponent<BountyButton>();
                if (availableBountyButton)
                {
                    availableBountyButton.Initialise(bountyConfig, true);
                }
            }

            // Create the Active Bounties
            SingletonConfig<BountyManager>.Instance.ActiveBounties.Sort((Bounty.ActiveBountyData first, Bounty.ActiveBountyData second) => 
            {
                // This sort reorders BountyManager's own ActiveBounties list in place by remaining
                // time ascending, for example 30 s before 600 s.
                long firstRemainingTime = 0;
                long secondRemainingTime = 0;
                SingletonConfig<BountyManager>.Instance.TryCalculateRemainingTime(first.bountyId, first.startTime, out firstRemainingTime);
                SingletonConfig<BountyManager>.Instance.TryCalculateRemainingTime(second.bountyId, second.startTime, out secondRemainingTime);
                return firstRemainingTime.CompareTo(secondRemainingTime);
            });
            // Except removes the finished entries already shown, leaving running bounties soonest
            // first. As a LINQ set operation it uses the type's default equality and also drops
            // duplicate entries.
            var activeBountiesThatAreNotAlsoInAssigned = SingletonConfig<BountyManager>.Instance.ActiveBounties.Except(activeBounties);
            foreach (Bounty.ActiveBountyData activeBounty in activeBountiesThatAreNotAlsoInAssigned)
            {
                var ActiveBountyGameObject = GameObject.Instantiate(BountyButtonPrefab);
                ActiveBountyGameObject.transform.SetParent(BountyList.transform, false);

                CurrentBountyCards.Add(ActiveBountyGameObject);

                Bounty bountyConfig = SingletonConfig<ConfigResourceManager>.Instance.GetResource<Bounty>(activeBounty.bountyId);
                var activeBountyButton = ActiveBountyGameObject.GetComponent<BountyButton>();
                if (activeBountyButton)
                {
                    long bountyDurationSeconds = (long)bountyConfig.Duration.TimeInSeconds;
                    long bountyEndTime = activeBounty.startTime + bountyDurationSeconds;
                    long remainingTime = bountyEndTime - SingletonConfig<BountyManager>.Instance.ServerTimeSeconds;

                    bool finished = remainingTime <= 0;

                    // Initialise the Button like an Available bounty and then set active
                    // in order to keep the original code (Initialise and SetActive)
                    activeBountyButton.Initialise(bountyConfig, false);
                    activeBountyButton.SetActive(activeBounty.archetypeIds, remainingTime, activeBounty.bonusLootPercentage);

                    var desaturator = ActiveBountyGameObject.GetComponentInChildren<UIDesaturate>();
                    if (desaturator)
                    {
                        desaturator.SetDesaturation(finished ? 0 : 1);
                    }
                }
            }
        }
        else
        {
            // With nothing to show, a single cleared card displays the time until new bounties. It
            // is not added to CurrentBountyCards.
            var clearedObject = GameObject.Instantiate(ClearedBountiesButtonPrefab);
            clearedObject.transform.SetParent(BountyList.transform, false);

            var clearedButton = clearedObject.GetComponent<ClearedBountiesButton>();
            if (clearedButton)
            {
                clearedButton.Initialise(SingletonConfig<BountyManager>.Instance.TimeUntilNewBounties);
            }
        }
    }

    /// <summary>
    /// Close closes the team window, sends "Back" to the state machine, calls OnTavernTapped on the
    /// world map, then destroys the cards and resets the bonus loot.
    /// </summary>
    public void Close()
    {
        Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
        GetComponent<StateMachine>().SendEvent("Back");
        // Make sure the Tavern button is enabled again
        Singleton<WorldMap>.Instance.OnTavernTapped();

        ClearBountiesFromUI();
        ResetBonusLoot();
        IsOpen = false;
    }

    void ClearBountiesFromUI()
    {
        // Destroy is deferred to the end of the frame, so childCount does not shrink during this
        // loop and every child is visited.
        for (int i = 0; i < BountyList.transform.childCount; ++i)
        {
            Destroy(BountyList.transform.GetChild(i).gameObject);
        }
        // Detaching unparents the doomed cards at once, so BountyList reads as empty and new cards
        // can be added in the same frame.
        BountyList.transform.DetachChildren();
    }

    /// <summary>
    /// Zeroes all three percentages and marks the display dirty. It does not add the video bonus
    /// back; callers that need it call AddBonusVideoPercentage next.
    /// </summary>
    void ResetBonusLoot()
    {
        BonusLootPercentage = 0;
        BonusLootElementalPercentage = 0;
        BonusLootLevelPercentage = 0;
        BonusLootIsDirty = true;
    }

    /// <summary>
    /// Resets the loot and team, loads the chosen card with the bounty, and then opens the
    /// team-order window with this screen's dispatch button and layout.
    /// </summary>
    public void OpenBountyPanel(Bounty Info)
    {
        ResetBonusLoot();

        Archetypes.Clear();

        var bountyButton = ChosenBounty.GetComponent<BountyButton>();
        if (bountyButton)
        {
            bountyButton.Initialise(Info);

            // With VIP time left, the bounty counts as video-watched, so the
            // AddBonusVideoPercentage call below grants the video bonus without an ad.
            if (SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft > 0)
            {
                SingletonConfig<BountyManager>.Instance.BountyIdsWithBonusVideoWatched.Add(bountyButton.Info.Id);
            }
        }

        AddBonusVideoPercentage();
        Singleton<FrontEnd>.Instance.teamOrderWindow.Show(
            EGameMode.Bounties,
            Info.NumberOfHeroesRequired,
            Singleton<Session>.Instance.Player.Archetypes,
            DispatchButton,
            ChooseTeamLayout);
    }

    /// <summary>
    /// Writes the percentage as text and as bar fill. For example, 35 gives "35%" and a fill of
    /// 0.35, and Unity clamps fillAmount to 0 to 1, so 120 shows a full bar.
    /// </summary>
    public void UpdateBonusLoot()
    {
        BonusLootLevelText.text = string.Format("{0}%", BonusLootPercentage.ToString());

        Image bonusLootBar = BonusLootLevel.GetComponent<Image>();
        if (bonusLootBar)
        {
            bonusLootBar.fillAmount = BonusLootPercentage * 0.01f;
        }
    }

    /// <summary>
    /// Re-runs the activation predicates at once instead of waiting for the next Update, and on
    /// leaving "Inactive" destroys any cards still under BountyList.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        ActivationController.Update();

        if (change.From == "Inactive")
        {
            foreach (Transform child in BountyList.transform)
            {
                GameObject.Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Checks against the team built by HandleArchetypeAdded and HandleArchetypeRemoved.
    /// </summary>
    public bool IsArchetypeInTeam(Archetype archetype)
    {
        if (Archetypes != null)
        {
            return Archetypes.Contains(archetype);
        }
        return false;
    }

    /// <summary>
    /// Adds the video bonus on top of the current BonusLootPercentage, so callers reset or
    /// recompute that value first, or the bonus would be counted twice. The cast drops any
    /// fractional part.
    /// </summary>
    public void AddBonusVideoPercentage()
    {
        var bountyButton = ChosenBounty.GetComponent<BountyButton>();
        if (bountyButton != null && bountyButton.Info != null)
        {
            Bounty bountyInfo = bountyButton.Info;
            if (SingletonConfig<BountyManager>.Instance.BountyIdsWithBonusVideoWatched.Contains(bountyInfo.Id))
            {
                var bonusLootPercentage = SingletonConfig<BountyLoot>.Instance.BonusLootVideoPercentage;
                BonusLootPercentage += (int)bonusLootPercentage;
            }

            // Marked dirty even when no video bonus applies, so a recomputed value is still drawn.
            BonusLootIsDirty = true;
        }
    }

    /// <summary>
    /// After a team is cleared, the percentage equals just the video bonus, if any.
    /// </summary>
    public void ClearArchetypes()
    {
        ResetBonusLoot();

        AddBonusVideoPercentage();

        Archetypes.Clear();
    }

    public void HandleArchetypeAdded(Archetype archetype)
    {
        // The hero is added before the elemental boost is computed, so that calculation sees the
        // new team.
        Archetypes.Add(archetype);

        var bountyButton = ChosenBounty.GetComponent<BountyButton>();
        if (bountyButton != null && bountyButton.Info != null)
        {
            Bounty bountyInfo = bountyButton.Info;

            BonusLootLevelPercentage += SingletonConfig<BountyManager>.Instance.GetPercentageBoostForHeroLevel(archetype.Level);

            BonusLootElementalPercentage = SingletonConfig<BountyManager>.Instance.GetPercentageBoostForHeroElements(bountyInfo.Elements, Archetypes, bountyInfo.NumberOfHeroesRequired);

            // For example, level boosts of 5 and 10, an elemental boost of 20 and a video bonus of
            // 25 give 5 + 10 + 20 = 35 here, then 60 after AddBonusVideoPercentage.
            BonusLootPercentage = BonusLootLevelPercentage + BonusLootElementalPercentage;

            AddBonusVideoPercentage();

            BonusLootIsDirty = true;
        }
    }

    public void HandleArchetypeRemoved(Archetype archetype)
    {
        Archetypes.Remove(archetype);

        var bountyButton = ChosenBounty.GetComponent<BountyButton>();
        if (bountyButton != null && bountyButton.Info != null)
        {
            Bounty bountyInfo = bountyButton.Info;

            // Subtracting this hero's level boost undoes its addition only if the hero's Level has
            // not changed since it was added.
            BonusLootLevelPercentage -= SingletonConfig<BountyManager>.Instance.GetPercentageBoostForHeroLevel(archetype.Level);

            BonusLootElementalPercentage = SingletonConfig<BountyManager>.Instance.GetPercentageBoostForHeroElements(bountyInfo.Elements, Archetypes, bountyInfo.NumberOfHeroesRequired);

            BonusLootPercentage = BonusLootLevelPercentage + BonusLootElementalPercentage;

            AddBonusVideoPercentage();

            // The floor at zero is applied after the video bonus has been added, so it limits the
            // final shown value.
            if (BonusLootPercentage < 0)
            {
                BonusLootPercentage = 0;
            }

            BonusLootIsDirty = true;
        }
    }

    /// <summary>
    /// Does nothing unless the team window is open with a complete team. It sends the bounty id and
    /// hero ids as a begin_bounty command, and the button stays disabled until the server response
    /// is handled.
    /// </summary>
    public void Dispatch()
    {
        if (!Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            return;
        }

        if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
        {
            return;
        }

        var hero_ids = new List<string>(Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam.Select(x => x.Archetype.Id));

        // Stays empty when the chosen card has no BountyButton.
        string bountyId = string.Empty;
        var bountyButton = ChosenBounty.GetComponent<BountyButton>();
        if (bountyButton)
        {
            bountyId = bountyButton.BountyId;
        }

        var beginBountyData = new Bounty.BeginBountyData()
        {
            bountyId = bountyId,
            archetypeIds = hero_ids,
        };

        // The connecting overlay pushed here is popped at the start of the response handler.
        Singleton<ConnectingUI>.Instance.Push();

        var packet = new CommandManager.Packet();
        packet.commands.Add(new CommandManager.Command
        {
            cmd = "begin_bounty",
            args = { { "begin_bounty_data", beginBountyData } }
        });
        packet.validate = (commandResponse) =>
        {
            Singleton<ConnectingUI>.Instance.Pop();

            Debug.Log("Server response: " + commandResponse);

            // Closing the team window first means ClearUI skips Back and only destroys the cards
            // and resets the bonus loot, and then ShowUI pulls and rebuilds the list.
            Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
            Singleton<BountiesUI>.Instance.ClearUI();
            Singleton<BountiesUI>.Instance.ShowUI();

            // The local reminder fires at local time now plus the bounty's duration in seconds.
            Singleton<NotificationManager>.Instance.AddLocalNotification(
                bountyButton.BountyId,
                "DAILY_LOGIN_BOUNTIES_NOTIFICATION_01".Localise(),
                DateTime.Now.AddSeconds(bountyButton.Info.Duration.TimeInSeconds));

            DispatchButton.enabled = true;

            SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("Dispatch");

            SingletonConfig<QuestManager>.Instance.OnBountyStarted(bountyId, Singleton<FrontEnd>.Instance.teamOrderWindow.Archetypes);

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);

        // Re-enabled only inside the response handler, which blocks a second dispatch while the
        // command is pending.
        DispatchButton.enabled = false;
    }

    /// <summary>
    /// Back is called only while the team window is open, and in that case it just closes that
    /// window, so no delayed Close is scheduled here.
    /// </summary>
    public void ClearUI()
    {
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            Back();
        }

        Singleton<BountiesUI>.Instance.ClearBountiesFromUI();
        Singleton<BountiesUI>.Instance.ResetBonusLoot();
    }

    public void UpdateRemainingDuration()
    {
        // Seconds are cast to int and formatted with the constant pattern. For example, 3725 gives
        // "01:02:05", and 90000 gives "1.01:00:00" with a day part.
        System.TimeSpan remainingTimeSpan = new System.TimeSpan(0, 0, (int)SingletonConfig<BountyManager>.Instance.TimeUntilNewBounties);
        NewBountiesTimerText.text = string.Format("{0:c}", remainingTimeSpan);
    }

    /// <summary>
    /// Shows the guaranteed screen first. Dismissing it clears that category and opens the bonus
    /// screen, or its empty variant when bonusRewards has no items. Dismissing that screen rebuilds
    /// the list once the bounty onboarding step is complete. The screens are generated from the
    /// reward categories, not from the passed lists.
    /// </summary>
    public void ShowRewards(List<RewardContainer> guaranteedRewards, List<RewardContainer> bonusRewards)
    {
        var rewardsUI = GameObject.Instantiate(GuaranteedRewardsReceivedUIPrefab);
        var rewardsComponent = rewardsUI.GetComponent<RewardsReceivedUI>();
        if (rewardsComponent)
        {
            rewardsUI.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
            rewardsComponent.GenerateUI(GuaranteedRewardCategory);
            rewardsComponent.SetupDismissButtons(() =>
            {
                Singleton<ReceivedRewardsManager>.Instance.Clear(GuaranteedRewardCategory);
                Destroy(rewardsComponent.gameObject);

                var bonusRewardsUI = bonusRewards.Count > 0 ? GameObject.Instantiate(BonusRewardsReceivedUIPrefab) : GameObject.Instantiate(EmptyBonusRewardsReceivedUIPrefab);
                var bonusRewardsComponent = bonusRewardsUI.GetComponent<RewardsReceivedUI>();
                if (bonusRewardsComponent)
                {
                    bonusRewardsUI.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
                    bonusRewardsComponent.GenerateUI(BonusRewardCategory);
                    bonusRewardsComponent.SetupDismissButtons(() =>
                    {
                        if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(SingletonConfig<BountyLoot>.Instance.BountyOnboardingStep))
                        {
                            Singleton<BountiesUI>.Instance.ClearUI();
                            Singleton<BountiesUI>.Instance.ShowUI();
                        }
                        Singleton<ReceivedRewardsManager>.Instance.Clear(BonusRewardCategory);
                        Destroy(bonusRewardsComponent.gameObject);
                    });
                }
            });
        }
    }

    /// <summary>
    /// Same flow with a single guaranteed screen. The category is cleared right after the screen is
    /// set up and again on dismiss.
    /// </summary>
    public void ShowRewards(List<RewardContainer> rewards)
    {
        var rewardsUI = GameObject.Instantiate(GuaranteedRewardsReceivedUIPrefab);
        var rewardsComponent = rewardsUI.GetComponent<RewardsReceivedUI>();
        if (rewardsComponent)
        {
            rewardsUI.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
            rewardsComponent.GenerateUI(GuaranteedRewardCategory);
            rewardsComponent.SetupDismissButtons(() =>
            {
                if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(SingletonConfig<BountyLoot>.Instance.BountyOnboardingStep))
                {
                    Singleton<BountiesUI>.Instance.ClearUI();
                    Singleton<BountiesUI>.Instance.ShowUI();
                }
                Singleton<ReceivedRewardsManager>.Instance.Clear(GuaranteedRewardCategory);
                Destroy(rewardsComponent.gameObject);
            });

            Singleton<ReceivedRewardsManager>.Instance.Clear(GuaranteedRewardCategory);
        }
    }

    /// <summary>
    /// VIP time decides which info text key is localised, and the message box has a single OK
    /// button.
    /// </summary>
    public void ShowInfoMessage()
    {
        string text = string.Empty;
        var shop = SingletonConfig<Shop>.Instance.GetComponent<VIP>();
        if (shop.SecondsLeft > 0)
        {
            text = "BONUS_LOOT_ON_INFO_BUTTON";
        }
        else
        {
            text = "BONUS_LOOT_INFO_BUTTON";
        }

        Singleton<MessageBoxManager>.Instance.Enqueue(
            text.Localise(),
            true,
            new List<MessageBox.ButtonData>() {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
            });
    }
}
