/*
 * Drives the dungeon-selection screen. It lists a dungeon sequence's entries for each difficulty
 * tab, shows the rewards for the sequence or for a chosen dungeon, and runs the team-selection
 * step before starting a battle or a server-side raid. A StateMachine on the same object moves
 * between Inactive, ShowLocation, Active and TransitionBack. OnStateMachineStateChange loads the
 * sequence on ShowLocation, while Back and Close route the exits. Setting DungeonSequence rebuilds
 * the list, picks the current dungeon and repaints colours; setting Dungeon refreshes the battle
 * button, stars and reward slots. Battle and Raid share the stamina checks in
 * DoChecksAndEnterBattle, and raids are queued as command packets whose responses are checked
 * against local costs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Serialization;

public class DungeonsUI : MonoBehaviour
{
    /// <summary>
    /// Container for the collected-stars counter; it is shown only while Active and after the
    /// training grounds are complete, per the condition registered in Start.
    /// </summary>
    public GameObject playerStarsGO;
    public TextMeshProUGUI playerStars;
    public Button mainBackButton;
    /// <summary>
    /// Root of the visible screen; its registered condition is ShouldDisplay, which can also hide
    /// it at once as a side effect.
    /// </summary>
    public GameObject ui;
    public Button backButton;

    /// <summary>
    /// Parent of the difficulty tab buttons; OpenDifficultyTab resets the scale of every Button
    /// found under it before enlarging the selected tab.
    /// </summary>
    public GameObject dungeonDifficultyButtonContainer;
    public GameObject normalButton;
    public GameObject eliteButton;
    public GameObject epicButton;

    public GameObject chooseTeamItems;
    public Button battleButton;
    public Button multiRaidButton;
    /// <summary>
    /// Greyed each frame when CanAutoBattle is false; raidDesaturate likewise follows whether
    /// CanAccessMulti returns an empty key.
    /// </summary>
    public UIDesaturate autoPlayDesaturate;
    public UIDesaturate raidDesaturate;
    /// <summary>
    /// Swapped each frame with spacer: until the CanAutoBattle onboarding step is done, the
    /// auto-battle and multi-raid controls are hidden and the spacer takes their place.
    /// </summary>
    public GameObject autoBattleButtonContainer;
    public GameObject spacer;

    public Image autoBattleOnOffImage;
    public TextMeshProUGUI autoBattleOnOffText;
    public Sprite autoBattleOnSprite;
    public Sprite autoBattleOffSprite;

    public TextMeshProUGUI title;
    public GameObject dungeonScrollRect;
    public TextMeshProUGUI battleButtonstamina;
    public GameObject dungeonList;
    public GameObject dungeonListElements;
    public GameObject dungeonInfoPrefab;

    public Transform possibleRewardsLocation;
    public Transform premiumRewardsLocation;
    public ScrollRect possibleRewardsScrollRect;
    public ScrollRect premiumRewardsScrollRect;
    public GameObject premiumRewardsContainer;
    public GameObject rewardSlotPrefab;
    public Image rewardsBG;
    public Image premiumRewardsBG;
    public Image mainBG;
    /// <summary>
    /// Three star images indexed 0 to 2; the Dungeon setter shows each one from one bit of the
    /// player's star mask for the current difficulty.
    /// </summary>
    public Image[] objectiveStars;

    public GameObject lore;
    public TextMeshProUGUI loreText;

    public Color staminaTextColor;

    public GameObject rewardsReceivedPrefab;
    public GameObject rewardsHeroPrefab;
    public GameObject objectivesScreenPrefab;
    public RectTransform TeamOrderLayout;

    public TextMeshProUGUI watchVideoLootText;
    public TextMeshProUGUI extendLootText;
    public Button moreLootButton;
    /// <summary>
    /// Tint for the premium rewards background while VIP time or the rewarded-video bonus timer is
    /// running.
    /// </summary>
    public Color bonusLootActiveColor;

    [FormerlySerializedAs("premiumTimeActive")]
    public GameObject vipTimeActive;

    public TextMeshProUGUI heroPower;
    public TextMeshProUGUI enemyPower;
    public Image mentorIcon;
    public Image amethystIcon;
    public Image headerIcon;
    public Sprite normalDungeonHeader;
    public Sprite eliteDungeonHeader;
    public Sprite epicDungeonHeader;
    public Sprite amethystDungeonHeader;

    /// <summary>
    /// Faded toward 1 by Update while the team window is closed; RefreshDungeonList sets it back to
    /// 0 on every rebuild.
    /// </summary>
    public CanvasGroup dungeonsListCanvas;
    public CanvasGroup chooseTeamCanvas;

    // Graphical objects that need to load before we are ready to display the screen.
    List<IOnDemandDisplayStatus> waitingForGraphics;

    /// <summary>
    /// Lerp factor per second: each frame closes deltaTime times this fraction of the remaining
    /// gap. Example: 5 at 60 frames per second moves about 8% of the way each frame.
    /// </summary>
    public float fadeTransitionSpeed;

    public GameObject multiRaidBattlePrefab;

    /// <summary>
    /// Pairs objects with show conditions registered in Start; activation.Update() is called from
    /// Update and on every state change.
    /// </summary>
    private ActivationController activation = new ActivationController();

    private StateMachine _SM;
    /// <summary>
    /// Backing fields for Dungeon and DungeonSequence; most methods read these directly, which
    /// skips the setters' side effects.
    /// </summary>
    private DungeonBase dungeon;
    private DungeonSequence dungeonSequence;

    private List<GameObject> weaknesses = new List<GameObject>();

    /// <summary>
    /// Player's auto-battle toggle, stored in PlayerPrefs under "AutoBattle" plus the game mode
    /// name, so campaign and challenge keep separate settings. It only takes effect when
    /// CanAutoBattle is also true.
    /// </summary>
    public bool WantsToAutoBattle;
    public TextMeshProUGUI eventEndsText;

    /// <summary>
    /// One-shot tab choice for the next ShowLocation: used instead of HighestDifficultyAvailable
    /// when set, then cleared to null whether or not it was used.
    /// </summary>
    public DungeonBase.EDungeonDifficulty? ForceDifficultyNextOpen;

    /// <summary>
    /// Each raided hero's level plus its fraction of progress to the next level, captured in Raid
    /// before any reward is given and read by ShowRaidRewards to animate from the old value.
    /// </summary>
    Dictionary<Archetype, float> starting_levels;

    public StateMachine SM
    {
        get { return _SM; }
    }

    /// <summary>
    /// Handles back in three cases, in priority order. First, close the team window when it is open
    /// and neither the quest nor the inventory screen is active. Second, leave for the campaign map
    /// when the quest screen is active. Otherwise, zoom the map out of this location and start
    /// TransitionBack.
    /// </summary>
    public void Back()
    {
        // Repeat presses are ignored while TransitionBack runs, because entering that state queues
        // a delayed Close and a second press would queue another.
        if (_SM.CurrentState == "TransitionBack")
            return;

        // The inventory test passes when no InventoryUI instance exists at all.
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() &&
            Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" &&
            (!Singleton<InventoryUI>.Instance || Singleton<InventoryUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive"))
        {
            Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
            // Title and rewards return to the sequence view; false leaves out per-dungeon
            // quantities and first-completion rewards.
            UpdateTitle();
            InitialiseRewardsInfo(false);
        }
        else if (Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            Close();
            Singleton<WorldMap>.Instance.OnCampaignTapped();
        }
        else
        {
            if (DungeonSequence != null)
            {
                // A sequence placed under a Challenges object zooms out from the Gauntlet map
                // location. Any other sequence zooms out from every map location whose sequence
                // has the same name.
                if (DungeonSequence.GetComponentInParent<Challenges>() != null)
                {
                    MapLocation line = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);
                    if (line != null)
                    {
                        line.ZoomOut(false);
                    }
                }
                else {
                    foreach (DungeonSequenceLocation loc in Singleton<WorldMap>.Instance.dungeonSequenceLocations)
                    {
                        if (loc && loc.dungeonSequence && loc.dungeonSequence.dungeonSequenceName == DungeonSequence.dungeonSequenceName)
                        {
                            loc.ZoomOut(false);
                        }
                    }
                }
            }

            // The TransitionBack state change calls Close after 0.25 seconds (see
            // OnStateMachineStateChange).
            _SM.SendEvent("TransitionBack");
        }
    }

    /// <summary>
    /// Caches the state machine and the team panel's CanvasGroup, which Update uses every frame, so
    /// this object needs a StateMachine and chooseTeamItems needs a CanvasGroup.
    /// </summary>
    void Awake()
    {
        waitingForGraphics = new List<IOnDemandDisplayStatus>();
        chooseTeamCanvas = chooseTeamItems.GetComponent<CanvasGroup>();
        _SM = GetComponent<StateMachine>();
    }

    /// <summary>
    /// Wires the buttons, registers visibility conditions and loads the saved auto-battle choice.
    /// Dungeon may still be null here, in which case GetGameMode reads the Campaign key.
    /// </summary>
    void Start()
    {
        backButton.onClick.AddListener(() => { Back(); });

        // Conditions are lambdas, so they read the current state, team window and sequence each
        // time they are evaluated, not the values at registration.
        activation.Add(this.playerStarsGO, () => _SM.CurrentState == "Active" && Singleton<FrontEnd>.Instance.IsTrainingGroundsComplete(), false);
        activation.Add(this.mainBackButton.gameObject, () => _SM.CurrentState == "Active" && !Singleton<WorldMap>.Instance.TouchCamera.Zooming && SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("AllowCampaignBackButton"), false);
        activation.Add(ui, () => ShouldDisplay(), true);
        activation.Add(eventEndsText.gameObject, () => { return DungeonSequence && DungeonSequence.IsChallengeDungeonSequence; }, false);
        // The battle button and team items appear only while the team window is open; the dungeon
        // list and lore appear only while it is closed.
        activation.Add(battleButton.gameObject, () => { return Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen(); }, false);
        activation.Add(chooseTeamItems.gameObject, () => { return Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen(); }, false);
        activation.Add(dungeonListElements, () => { return !Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen(); }, false);
        activation.Add(lore, () => { return !Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen(); }, false);
        // While the team window is open, only the tab for the current difficulty stays visible.
        // The elite and epic tabs are also hidden whenever the sequence has a stepClose.
        activation.Add(normalButton.gameObject, () => { return !Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() || Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.NORMAL; }, false);
        activation.Add(eliteButton.gameObject, () => { return (DungeonSequence == null || DungeonSequence.stepClose == null) && (!Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() || Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE); }, false);
        activation.Add(epicButton.gameObject, () => { return (DungeonSequence == null || DungeonSequence.stepClose == null) && (!Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() || Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC); }, false);
        activation.Add(premiumRewardsContainer, () => { return Singleton<FrontEnd>.Instance.IsTrainingGroundsComplete(); }, false);
        activation.Add(moreLootButton.gameObject, () => { return CanShowBonusLootButton(); }, false);
        activation.Add(vipTimeActive, () => { return SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft > 0; }, false);
        activation.Add(amethystIcon.gameObject, () => { return IsAmethysDungeon(); }, false);
        activation.Add(mentorIcon.gameObject, () => { return !IsAmethysDungeon(); }, false);

        // Listeners are cleared first so the main back button runs only this
        // close-and-return-to-map action.
        mainBackButton.onClick.RemoveAllListeners();
        mainBackButton.onClick.AddListener(() =>
        {
            Close(); Singleton<FrontEnd>.Instance.BackToMainMap();
        });

        UpdatePlayerDungeonStars();
        WantsToAutoBattle = PlayerPrefs.GetInt("AutoBattle" + GetGameMode().ToString(), 0) == 1;
        autoBattleOnOffText.text = WantsToAutoBattle ? "CAMPAIGN_AUTO_PLAY_ON".Localise() : "CAMPAIGN_AUTO_PLAY_OFF".Localise();
        autoBattleOnOffImage.sprite = WantsToAutoBattle ? autoBattleOnSprite : autoBattleOffSprite;
    }

    public bool IsOpen()
    {
        return _SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// True only when a sequence is set and flagged amethystSequence; it selects the amethyst
    /// header and swaps the mentor icon for the amethyst icon.
    /// </summary>
    bool IsAmethysDungeon()
    {
        return DungeonSequence && DungeonSequence.amethystSequence;
    }

    /// <summary>
    /// The bonus loot button is hidden during VIP time, which IsBonusLootActive already counts as
    /// bonus loot. Otherwise it appears once the UnlockMoreLootButton onboarding step is done.
    /// </summary>
    bool CanShowBonusLootButton()
    {
        if (SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft > 0)
        {
            return false;
        }
        else
        {
            return SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("UnlockMoreLootButton");
        }
    }

    /// <summary>
    /// Bonus loot counts as active while either VIP time or the rewarded-video timer for campaign
    /// premium rewards has seconds left.
    /// </summary>
    bool IsBonusLootActive()
    {
        return SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft > 0 || SingletonConfig<Shop>.Instance.GetComponent<Advertising>().GetSecondsLeft(Advertising.Action.EnableCampaignPremiumRewards) > 0;
    }

    public void OpenNormalDungeons()
    {
        OpenDifficultyTab(DungeonBase.EDungeonDifficulty.NORMAL);
    }

    public void OpenEliteDungeons()
    {
        OpenDifficultyTab(DungeonBase.EDungeonDifficulty.ELITE);
    }

    public void OpenEpicDungeons()
    {
        OpenDifficultyTab(DungeonBase.EDungeonDifficulty.EPIC);
    }

    /// <summary>
    /// Walks the difficulties in ascending value order and keeps the last one whose first dungeon
    /// is open, so a higher open tier wins even when a lower one is closed. The top tier is skipped
    /// while lockHighestDifficulty is set, and NORMAL is returned when nothing is open. Example:
    /// all three open with the top locked gives ELITE.
    /// </summary>
    DungeonBase.EDungeonDifficulty HighestDifficultyAvailable()
    {
        DungeonBase.EDungeonDifficulty highestAvailable = DungeonBase.EDungeonDifficulty.NORMAL;
        IEnumerable<DungeonBase.EDungeonDifficulty> difficulties = Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>();
        foreach (DungeonBase.EDungeonDifficulty difficulty in difficulties)
        {
            if (dungeonSequence.lockHighestDifficulty && difficulty == difficulties.Max())
                continue;

            // A tier's openness is judged by the sequence's first dungeon only; First() throws on
            // an empty dungeon list.
            if (SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(dungeonSequence.dungeons.First(), difficulty))
            {
                highestAvailable = difficulty;
            }
        }
        return highestAvailable;
    }

    /// <summary>
    /// Switches tabs only when the team window is closed, the target is not a locked top tier, and
    /// its first dungeon is open. A locked top tier shows a coming-soon message. A closed tier
    /// shows the key DC_&lt;NAME&gt;_LOCKED, for example DC_ELITE_LOCKED for ELITE.
    /// </summary>
    public void OpenDifficultyTab(DungeonBase.EDungeonDifficulty difficulty)
    {
        // don't allow tab switching if validating teams
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            return;
        }

        DungeonBase.EDungeonDifficulty highestDifficulty = Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>().Max();
        // Passes unless the sequence locks its highest difficulty and that is the one requested.
        if (!dungeonSequence.lockHighestDifficulty || dungeonSequence.lockHighestDifficulty && difficulty != highestDifficulty)
        {
            if (SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(dungeonSequence.dungeons.First(), difficulty))
            {
                // Difficulty is set before RefreshDungeonList, which reads it for openness,
                // completion, the header sprite and the title.
                Singleton<DungeonFlow>.Instance.Difficulty = difficulty;
                RefreshDungeonList();

                // Enlarge active tab and shrink others
                Button[] dungeonDifficultyButtons = dungeonDifficultyButtonContainer.GetComponentsInChildren<Button>();
                // Every tab is reset to unit scale first, so only the selected one stays enlarged
                // after repeated switches.
                foreach (Button button in dungeonDifficultyButtons)
                {
                    button.transform.localScale = Vector3.one;
                }

                Vector3 enlargeScale = new Vector3(1.3f, 1.3f);
                switch (difficulty)
                {
                    case DungeonBase.EDungeonDifficulty.NORMAL:
                        normalButton.transform.localScale = enlargeScale;
                        break;
                    case DungeonBase.EDungeonDifficulty.ELITE:
                        eliteButton.transform.localScale = enlargeScale;
                        break;
                    case DungeonBase.EDungeonDifficulty.EPIC:
                        epicButton.transform.localScale = enlargeScale;
                        break;
                }

                // Shows the sequence's rewards for the new difficulty, without a specific
                // dungeon's quantities.
                InitialiseRewardsInfo(false);
            }
            else
            {
                string difficultyString = string.Format("DC_{0}_LOCKED", difficulty.ToString().ToUpperInvariant());
                Singleton<MessageBoxManager>.Instance.Enqueue(difficultyString.Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
            }
        }
        else
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("LOCATION_NAME_COMING_SOON".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
        }
    }

    /// <summary>
    /// The conditional operator binds last: the three &amp;&amp; terms decide whether the open
    /// check runs at all, and false is returned if any of them fails. Passing needs a complete
    /// team, the CanAutoBattle onboarding step, and a set Dungeon that is open at the current
    /// difficulty.
    /// </summary>
    public bool CanAutoBattle()
    {
        return Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam() &&
            SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("CanAutoBattle") &&
            Dungeon ?
            SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty) :
            false;

    }

    /// <summary>
    /// Returns a localisation key explaining why multi-raid is blocked, or string.Empty when it is
    /// allowed; callers compare the result with string.Empty. Access needs a complete team and an
    /// open Dungeon already three-starred at the current difficulty. The incomplete-team reason is
    /// reported before any other.
    /// </summary>
    private string CanAccessMulti()
    {
        if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
        {
            return "DC_TEAM_INCOMPLETE";
        }
        else if (Dungeon && SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty) && Singleton<Session>.Instance.Player.HasThreeStarredDungeon(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
        {
            return string.Empty;
        }
        else
        {
            return "CAMPAIGN_MULTI_LOCKED";
        }
    }

    /// <summary>
    /// Visible only in ShowLocation or TransitionBack, and only while no card opening, progress
    /// event, letterbox or hero management screen is up. As a side effect, while a progress event
    /// shows or the letterbox is not fully off, the ui canvas is made transparent and its
    /// UIShowHide set to Hidden at once.
    /// </summary>
    public bool ShouldDisplay()
    {
        if (_SM.CurrentState == "ShowLocation" || _SM.CurrentState == "TransitionBack")
        {
            if (CardOpeningUI.IsActive() == false &&
                 Singleton<ProgressEvents>.Instance.IsShowing() == false &&
                 Singleton<LetterBox>.Instance.IsFullyOff() == true &&
                 Singleton<HeroManagementUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive")
            {
                return true;
            }
        }
        if (Singleton<ProgressEvents>.Instance.IsShowing() == true || Singleton<LetterBox>.Instance.IsFullyOff() == false)
        {
            ui.GetComponent<CanvasGroup>().alpha = 0f;
            ui.GetComponent<UIShowHide>().SetState(UIShowHide.EState.Hidden);
        }
        return false;
    }

    /// <summary>
    /// Runs only while the state is not Inactive. In order, it recolours the stamina cost, fades
    /// the panels in, re-evaluates activation, refreshes greyed controls, timers and power scores,
    /// and sets the onboarding-gated buttons.
    /// </summary>
    void Update()
    {
        if (!IsOpen())
            return;

        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            // Same cost rule as DoChecksAndEnterBattle and the Raid validator: the sequence's cost
            // for the difficulty unless the dungeon overrides it. Example: sequence cost 6,
            // override staminaCost 8, player stamina 7 shows 8 in red.
            int cost = dungeonSequence.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);
            if (dungeon.overrideStaminaCost)
            {
                cost = dungeon.staminaCost;
            }
            if (Singleton<Session>.Instance.Player.Stamina >= cost)
            {
                battleButtonstamina.text = cost.ToString();
            }
            else
            {
                battleButtonstamina.text = string.Format("<color=#ff0000>{0}</color>", cost.ToString());
            }
        }

        // Remove graphical objects that are ready
        for (int i = waitingForGraphics.Count - 1; i >= 0; i--)
        {
            // The loop walks backwards so RemoveAt does not shift elements that are still to be
            // visited.
            if (waitingForGraphics[i].isReadyToDisplay)
            {
                waitingForGraphics.RemoveAt(i);
            }
        }

        // Fade in the listing/details once all graphics are ready
        float targetAlpha = waitingForGraphics.Count == 0 ? 1f : 0f;
        // Only the panel for the current mode fades; the other keeps its alpha. Lerp never lands
        // exactly on the target, it keeps approaching it each frame.
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            chooseTeamCanvas.alpha = Mathf.Lerp(chooseTeamCanvas.alpha, targetAlpha, Time.deltaTime * fadeTransitionSpeed);

            mainBG.enabled = true;
            rewardsBG.enabled = false;
        }
        else
        {
            dungeonsListCanvas.alpha = Mathf.Lerp(dungeonsListCanvas.alpha, targetAlpha, Time.deltaTime * fadeTransitionSpeed);

            mainBG.enabled = false;
            rewardsBG.enabled = true;
        }

        // refresh content mask if the dungeon scroll rect has just become active
        bool dungeonScrollRectActiveBefore = dungeonScrollRect.activeSelf;
        // Hierarchy activity is sampled before activation.Update() so that a switch to active
        // during this frame can be detected afterwards.
        bool dungeonScrollRectActiveInHierarchyBefore = dungeonScrollRect.activeInHierarchy;

        activation.Update();

        if (!dungeonScrollRectActiveInHierarchyBefore && dungeonScrollRect.activeInHierarchy)
        {
            // Deactivating and reactivating the list in the same frame re-runs its components'
            // disable and enable handling with no visible gap.
            dungeonList.gameObject.SetActive(false);
            dungeonList.gameObject.SetActive(true);
        }

        if (autoPlayDesaturate)
        {
            // Desaturation is 0 when the action is allowed and 1 when it is not.
            autoPlayDesaturate.SetDesaturation(CanAutoBattle() ? 0f : 1f);
        }
        if (raidDesaturate)
        {
            raidDesaturate.SetDesaturation(CanAccessMulti() == string.Empty ? 0f : 1f);
        }

        if (ui.activeInHierarchy)
        {
            // While the rewarded-video bonus runs, its countdown replaces the watch-video label,
            // and the extend label appears only during that time.
            if (SingletonConfig<Shop>.Instance.GetComponent<Advertising>().GetSecondsLeft(Advertising.Action.EnableCampaignPremiumRewards) > 0)
            {
                string timeString = TimeSpan.FromSeconds(SingletonConfig<Shop>.Instance.GetComponent<Advertising>().GetSecondsLeft(Advertising.Action.EnableCampaignPremiumRewards)).ToPrettyString();
                watchVideoLootText.text = string.Format("{0}".Localise(), timeString);
                extendLootText.gameObject.SetActive(true);
            }
            else
            {
                watchVideoLootText.text = "CAMPAIGN_WATCH_VIDEO".Localise();
                extendLootText.gameObject.SetActive(false);
            }

            // The button is disabled, not hidden, when no ad placement is available.
            if (!SingletonConfig<Shop>.Instance.GetComponent<Advertising>().IsPlacementAvailable(Advertising.Action.EnableCampaignPremiumRewards.ToString()))
            {
                moreLootButton.gameObject.DoDisableButton();
            }
            else
            {
                moreLootButton.gameObject.DoEnableButton();
            }

            // Same colour choice as the DungeonSequence setter, repeated every frame so the
            // background follows the bonus timers as they start or run out.
            if (dungeonSequence.useOwnColour)
            {
                premiumRewardsBG.color = IsBonusLootActive() ? bonusLootActiveColor : dungeonSequence.colour;
            }
            else
            {
                premiumRewardsBG.color = IsBonusLootActive() ? bonusLootActiveColor : SingletonConfig<CardManager>.Instance.ElementSprites[(int)dungeonSequence.element].dungeonInfoColor;
            }
        }

        // A SecondsToChallengeEnd of -1 leaves eventEndsText unchanged; the text is only visible
        // for challenge sequences, per its activation rule.
        if (SingletonConfig<Challenges>.Instance != null && SingletonConfig<Challenges>.Instance.SecondsToChallengeEnd != -1)
        {
            TimeSpan timeLeft = new TimeSpan(0, 0, SingletonConfig<Challenges>.Instance.SecondsToChallengeEnd);
            eventEndsText.text = string.Format("GW_EVENT_ENDS_IN".Localise(), RealtimeManager.TimeSpanToString(timeLeft));
        }

        // Hero power stays 0 until the team is complete; empty slots are skipped before scoring.
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && dungeon != null)
        {
            var heroArchetypes = new List<Archetype>();
            int heroScore = 0;
            if (Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
            {
                foreach (var heroData in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
                {
                    if (heroData != null)
                    {
                        heroArchetypes.Add(heroData.Archetype);
                    }
                }

                heroScore = SingletonConfig<Arena>.Instance.GetPowerScore(heroArchetypes, true);
            }

            heroPower.text = string.Format("{0}", heroScore);
            // dungeon is cast to Dungeon to read the enemy power for the current difficulty.
            enemyPower.text = string.Format("{0}", ((Dungeon)dungeon).GetEnemyPowerScore(Singleton<DungeonFlow>.Instance.Difficulty));
        }

        if (SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("CanAutoBattle"))
        {
            autoBattleButtonContainer.SetActive(true);

            multiRaidButton.gameObject.SetActive(true);
            spacer.SetActive(false);
        }
        else
        {
            autoBattleButtonContainer.SetActive(false);

            multiRaidButton.gameObject.SetActive(false);
            spacer.SetActive(true);
        }
    }

    /// <summary>
    /// Sends Back to the state machine, closes the team window and resets the shared difficulty to
    /// NORMAL, so the next visit starts from NORMAL unless ShowLocation picks another tab.
    /// </summary>
    public void Close()
    {
        _SM.SendEvent("Back");

        Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
        Singleton<DungeonFlow>.Instance.Difficulty = DungeonBase.EDungeonDifficulty.NORMAL;
    }

    public void PreviousDungeonSequence()
    {
        // Moves to the neighbouring entry in DungeonManager's list, matched by Id, and the setter
        // rebuilds the screen. A neighbour must exist at the previous or next index.
        int index = SingletonConfig<DungeonManager>.Instance.dungeonSequences.FindIndex(x => x.Id == dungeonSequence.Id);
        this.DungeonSequence = SingletonConfig<DungeonManager>.Instance.dungeonSequences[index - 1];
    }

    public void NextDungeonSequence()
    {
        int index = SingletonConfig<DungeonManager>.Instance.dungeonSequences.FindIndex(x => x.Id == dungeonSequence.Id);
        this.DungeonSequence = SingletonConfig<DungeonManager>.Instance.dungeonSequences[index + 1];
    }

    /// <summary>
    /// The setter rebuilds everything for a sequence. It steps the difficulty down to an open one,
    /// records the visit, refreshes the list, selects the current dungeon, reloads auto-battle,
    /// scrolls and recolours. Dungeon is set after RefreshDungeonList. The final
    /// InitialiseRewardsInfo(false) replaces the per-dungeon rewards that the Dungeon setter just
    /// built.
    /// </summary>
    public DungeonSequence DungeonSequence
    {
        get
        {
            return dungeonSequence;
        }
        set
        {
            dungeonSequence = value;

            // scan the difficulties and if the current difficulty is closed, open next normal
            foreach (DungeonBase.EDungeonDifficulty difficulty in Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>().Reverse())
            {
                // Difficulties are visited from highest to lowest, so a value that steps down is
                // checked again at the next lower one. Example: current EPIC, with EPIC and ELITE
                // closed and NORMAL open. EPIC becomes ELITE, ELITE becomes NORMAL, and NORMAL is
                // kept.
                if (Singleton<DungeonFlow>.Instance.Difficulty == difficulty &&
                    !SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(dungeonSequence.dungeons[0], Singleton<DungeonFlow>.Instance.Difficulty))
                {
                    Singleton<DungeonFlow>.Instance.Difficulty--;
                }
            }

            Singleton<Session>.Instance.Player.OnLocationVisited(value);
            loreText.text = dungeonSequence.loreTag.Localise();

            RefreshDungeonList();

            // offset ends as the index of the last dungeon with at least one star at this
            // difficulty, then moves one past it so the view targets the next dungeon. Example: 5
            // dungeons with stars on indices 0 to 2 give offset 3 and position 3/4 = 0.75. Stars
            // only on index 0 leave offset 0 and position 0.
            int offset = 0;
            for (int i = 0; i < dungeonSequence.dungeons.Count; ++i)
            {
                if (Singleton<Session>.Instance.Player.HasOneStarredDungeon(dungeonSequence.dungeons[i], Singleton<DungeonFlow>.Instance.Difficulty))
                {
                    offset = i;
                }
            }

            if (offset > 0) { offset++; }

            // FrontEnd keeps the same sequence, so a later ShowLocation reopens it.
            Singleton<FrontEnd>.Instance.DungeonSequence = value;

            // The Dungeon setter then updates the battle button, scene name, stars and rewards for
            // the sequence's current dungeon.
            Dungeon = dungeonSequence.CurrentDungeon;

            // Read again here because GetGameMode depends on the new dungeon, which may switch
            // between the Campaign and Challenge keys.
            WantsToAutoBattle = PlayerPrefs.GetInt("AutoBattle" + GetGameMode().ToString(), 0) == 1;
            autoBattleOnOffText.text = WantsToAutoBattle ? "CAMPAIGN_AUTO_PLAY_ON".Localise() : "CAMPAIGN_AUTO_PLAY_OFF".Localise();
            autoBattleOnOffImage.sprite = WantsToAutoBattle ? autoBattleOnSprite : autoBattleOffSprite;

            // Clamp01 keeps the position in range when offset points one past the last dungeon.
            // Example: 4 dungeons all starred give offset 4 and 4/3, clamped to 1.
            float pos = Mathf.Clamp01((float)offset / (float)(dungeonSequence.dungeons.Count - 1));
            dungeonScrollRect.GetComponent<ScrollRect>().horizontalNormalizedPosition = pos;

            // The sequence's own colours are used when useOwnColour is set. Otherwise they come
            // from the CardManager entry indexed by the integer value of the sequence's element.
            if (dungeonSequence.useOwnColour)
            {
                rewardsBG.color = mainBG.color = dungeonSequence.colourDark;
                premiumRewardsBG.color = IsBonusLootActive() ? bonusLootActiveColor : dungeonSequence.colour;
            }
            else
            {
                rewardsBG.color = mainBG.color = SingletonConfig<CardManager>.Instance.ElementSprites[(int)dungeonSequence.element].dungeonInfoColorDark;
                premiumRewardsBG.color = IsBonusLootActive() ? bonusLootActiveColor : SingletonConfig<CardManager>.Instance.ElementSprites[(int)dungeonSequence.element].dungeonInfoColor;
            }

            InitialiseRewardsInfo(false);
        }
    }

    /// <summary>
    /// With the team window open, the title names the dungeon as "#&lt;numeral&gt;: &lt;name with
    /// difficulty&gt;". Otherwise it is the localised sequence name with " - " and the elite or
    /// epic label appended, and nothing appended for normal.
    /// </summary>
    void UpdateTitle()
    {
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            title.text = string.Format("#{0}: {1}", dungeonSequence.GetNumeral(Dungeon), Dungeon.DungeonNameWithDifficulty(Singleton<DungeonFlow>.Instance.Difficulty));
        }
        else
        {
            title.text = dungeonSequence.dungeonSequenceName.Localise();
            if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
            {
                title.text += string.Format(" - {0}", "DC_ELITE".Localise());
            }
            else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
            {
                title.text += string.Format(" - {0}", "DC_EPIC".Localise());
            }
        }
    }

    /// <summary>
    /// Rebuilds the list entries for the current difficulty and scrolls to an open but uncompleted
    /// entry. Each entry adds its pending graphics to waitingForGraphics, and the list canvas is
    /// set to 0 so Update fades it in once they are all ready.
    /// </summary>
    void RefreshDungeonList()
    {
        RectTransform firstUnlockedDungeon = null;

        // Destroy any previous dungeon info GOs
        foreach (Transform child in dungeonList.transform)
            Destroy(child.gameObject);

        UpdateTitle();

        // Find the dominant element 
        Card.ECardElement dominantElement = dungeonSequence.GetDominantElement();

        // Add new info GOs
        waitingForGraphics.Clear();
        // waitingForGraphics is cleared just before this loop, so only this rebuild's entries hold
        // back the fade; Initialise receives the list by ref to add its own items.
        for (int i = 0; i < dungeonSequence.dungeons.Count; ++i)
        {
            DungeonBase dungeonBase = dungeonSequence.dungeons[i];
            GameObject go = (GameObject)GameObject.Instantiate(dungeonInfoPrefab);
            CampaignDungeonInfoUI ui = go.GetComponent<CampaignDungeonInfoUI>();
            ui.Initialise(dungeonSequence, dungeonBase, dominantElement, false, ref waitingForGraphics);
            go.transform.SetParent(dungeonList.transform, false);

            // firstUnlockedDungeon is reassigned at every open, uncompleted entry, so it ends as
            // the last such entry in list order. Every such entry gets the glint material on the
            // first Image found on it or its children.
            if (SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(dungeonBase, Singleton<DungeonFlow>.Instance.Difficulty) && !SingletonConfig<DungeonManager>.Instance.HasPlayerCompletedDungeon(dungeonBase, Singleton<DungeonFlow>.Instance.Difficulty))
            {
                firstUnlockedDungeon = (RectTransform)go.transform;
                Image image = firstUnlockedDungeon.GetComponentInChildren<Image>();
                if (image)
                {
                    image.material = Globals.UIGlintMaterial;
                }
            }
        }

        if (IsAmethysDungeon())
        {
            headerIcon.sprite = amethystDungeonHeader;
        }
        else
        {
            headerIcon.sprite = GetDungeonHeaderSprite(Singleton<DungeonFlow>.Instance.Difficulty);
        }

        dungeonsListCanvas.alpha = 0f;

        // we want to make sure the current dungeon is at the bottom of the list to prevent accidentally having to scroll a load through the uncompleted ones
        if (firstUnlockedDungeon != null)
        {
            //Fix for scroll view not displaying properly (initial Layout is being calculated after the function exits)
            Canvas.ForceUpdateCanvases();

            // Both positions are converted into the scroll rect's local space. diff.y is the
            // vertical offset from the target entry to the list origin, minus half the entry's
            // height, and it becomes the list's new vertical anchored position.
            RectTransform listRectTransform = (RectTransform)dungeonList.transform;
            Vector2 diff = (Vector2)dungeonScrollRect.transform.InverseTransformPoint(listRectTransform.position) - (Vector2)dungeonScrollRect.transform.InverseTransformPoint(firstUnlockedDungeon.position) - firstUnlockedDungeon.sizeDelta / 2;
            listRectTransform.anchoredPosition = new Vector2(listRectTransform.anchoredPosition.x, diff.y);

            // Applies the moved position to the layout within this same call.
            Canvas.ForceUpdateCanvases();
        }
    }

    /// <summary>
    /// Returns null for any difficulty other than the three handled values.
    /// </summary>
    public Sprite GetDungeonHeaderSprite(DungeonBase.EDungeonDifficulty difficulty)
    {
        switch (difficulty)
        {
            case DungeonBase.EDungeonDifficulty.NORMAL:
                return normalDungeonHeader;
            case DungeonBase.EDungeonDifficulty.ELITE:
                return eliteDungeonHeader;
            case DungeonBase.EDungeonDifficulty.EPIC:
                return epicDungeonHeader;
        }

        return null;
    }

    /// <summary>
    /// The setter needs dungeonSequence to be set already, because it reads the sequence's
    /// sceneName and its reward lists.
    /// </summary>
    public DungeonBase Dungeon
    {
        get
        {
            return dungeon;
        }
        set
        {
            dungeon = value;

            // A closed dungeon gets the desaturation material and a non-interactable battle
            // button; an open one gets the default material back.
            if (!SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
            {
                battleButton.GetComponent<Image>().material = Globals.UIDesaturationMaterial;
                battleButton.interactable = false;
            }
            else
            {
                battleButton.GetComponent<Image>().material = null;
                battleButton.interactable = true;
            }

            // The dungeon's own scene is used only when overrideScene is set; otherwise the
            // sequence's scene is used.
            Singleton<DungeonFlow>.Instance.SceneName = Dungeon.overrideScene ? Dungeon.sceneName : dungeonSequence.sceneName;

            // Hide stars if the player doesn't have them
            int playerStarCount = Singleton<Session>.Instance.Player.GetDungeonStars(dungeon);
            // Stars are bit flags: NORMAL uses bits 0 to 2, ELITE bits 3 to 5 and EPIC bits 6 to
            // 8. Example: mask 40 (binary 101000) at ELITE tests 8, 16 and 32, showing stars 0 and
            // 2 and hiding star 1.
            for (int i = 0; i < 3; ++i)
            {
                int stars = (1 << i);

                // NOTE: If more objective stars are added, this needs to be amended. 
                if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
                {
                    stars <<= 3;
                }
                else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
                {
                    stars <<= 6;
                }

                objectiveStars[i].gameObject.SetActive(((stars & playerStarCount) != 0));
            }

            // true shows quantities and first-completion rewards for this specific dungeon.
            InitialiseRewardsInfo(true);
        }
    }

    /// <summary>
    /// Rebuilds both reward panels for the current difficulty. The possible panel gets, in order,
    /// the guaranteed rewards, then the first-completion rewards, then the possible rewards.
    /// First-completion rewards appear only with show_dungeon_info and only before the player
    /// completes the dungeon. The premium panel gets the premium rewards. Any null list is skipped.
    /// </summary>
    void InitialiseRewardsInfo(bool show_dungeon_info)
    {
        //Destroy previous rewards
        foreach (Transform child in possibleRewardsLocation)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in premiumRewardsLocation)
        {
            Destroy(child.gameObject);
        }


        if (dungeonSequence.GetGuaranteedRewards(Singleton<DungeonFlow>.Instance.Difficulty) != null)
        {
            foreach (RewardContainer reward in dungeonSequence.GetGuaranteedRewards(Singleton<DungeonFlow>.Instance.Difficulty))
            {
                if (show_dungeon_info)
                {
                    // With dungeon info, each guaranteed reward's quantity is taken from the
                    // dungeon's settings matched by reward Id and written into the reward object.
                    // A missing match logs an error and keeps the existing quantity.
                    DungeonBase.RewardSettings settings = dungeon.GetGuaranteedRewardInfo(Singleton<DungeonFlow>.Instance.Difficulty, reward.Id);
                    if (settings == null)
                    {
                        Debug.LogError("Can't find guaranteed reward on the dungeon. Reward id: " + reward.Id);
                    }
                    else
                    {
                        reward.quantity = settings.quantity;
                    }
                }

                // Only guaranteed rewards pass show_dungeon_info as show_quantity; all other
                // rewards hide their quantities.
                CreateRewardGO(reward, possibleRewardsLocation, show_dungeon_info);
            }
        }

        if (show_dungeon_info && !SingletonConfig<DungeonManager>.Instance.HasPlayerCompletedDungeon(dungeon, Singleton<DungeonFlow>.Instance.Difficulty) && dungeonSequence.GetFirstCompletionRewards(Singleton<DungeonFlow>.Instance.Difficulty) != null)
        {
            foreach (RewardContainer reward in dungeonSequence.GetFirstCompletionRewards(Singleton<DungeonFlow>.Instance.Difficulty))
            {
                CreateRewardGO(reward, possibleRewardsLocation);
            }
        }

        if (dungeonSequence.GetPossibleRewards(Singleton<DungeonFlow>.Instance.Difficulty) != null)
        {
            foreach (RewardContainer reward in dungeonSequence.GetPossibleRewards(Singleton<DungeonFlow>.Instance.Difficulty))
            {
                CreateRewardGO(reward, possibleRewardsLocation);
            }
        }

        //Force scrollviews to start at top. There's a slight delay in this happening if we don't do this
        possibleRewardsScrollRect.verticalNormalizedPosition = 1f;

        if (dungeonSequence.GetPremiumRewards(Singleton<DungeonFlow>.Instance.Difficulty) != null)
        {
            foreach (RewardContainer reward in dungeonSequence.GetPremiumRewards(Singleton<DungeonFlow>.Instance.Difficulty))
            {
                CreateRewardGO(reward, premiumRewardsLocation);
            }
        }

        //Force scrollviews to start at top. There's a slight delay in this happening if we don't do this
        premiumRewardsScrollRect.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Puts a reward icon in a slot frame under parent and tints the frame with the same dark
    /// colour as the list background. The icon is centred in the frame. When it has a RewardUI, its
    /// quantity label follows show_quantity and its own background is hidden.
    /// </summary>
    void CreateRewardGO(RewardContainer reward, Transform parent, bool show_quantity = false)
    {
        GameObject rewardFrame = Instantiate(rewardSlotPrefab);
        rewardFrame.transform.SetParent(parent, false);
        rewardFrame.GetComponent<Image>().color = dungeonSequence.useOwnColour ? dungeonSequence.colourDark : SingletonConfig<CardManager>.Instance.ElementSprites[(int)dungeonSequence.element].dungeonInfoColorDark;
        GameObject icon = reward.CreateRewardGO(true);
        icon.transform.SetParent(rewardFrame.transform, false);
        icon.transform.localPosition = Vector3.zero;

        RewardUI rewardUI = icon.GetComponent<RewardUI>();
        if (rewardUI)
        {
            rewardUI.SetQuantityActive(show_quantity);
            if (rewardUI.BG)
            {
                rewardUI.BG.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Reacts to each transition after re-evaluating activation. Entering Active from Inactive
    /// sends an analytics event. TransitionBack schedules Close. ShowLocation loads and configures
    /// the sequence. Inactive tells onboarding the screen closed.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        if (change.To == "Active")
        {
            if (change.From == "Inactive")
            {
                Analytics.OnNavAction("campaign", "main_area", "enter");
            }
        }
        else if (change.To == "TransitionBack")
        {
            // Invoke calls Close by name after 0.25 seconds, scaled by Time.timeScale.
            Invoke("Close", 0.25f);
        }
        else if (change.To == "ShowLocation")
        {
            // With no sequence remembered on FrontEnd, the first one in DungeonManager's list is
            // shown.
            if (Singleton<FrontEnd>.Instance.DungeonSequence == null)
            {
                this.DungeonSequence = SingletonConfig<DungeonManager>.Instance.dungeonSequences[0];
            }
            else
            {
                this.DungeonSequence = Singleton<FrontEnd>.Instance.DungeonSequence;
            }

            // update which tabs are desaturated
            IEnumerable<DungeonBase.EDungeonDifficulty> difficulties = Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>();
            DungeonBase.EDungeonDifficulty highestDifficulty = difficulties.Max();
            DungeonDifficultyButton epicDifficultyButton = epicButton.GetComponent<DungeonDifficultyButton>();
            // Each open tier overwrites all three tab tints, so the result follows the highest
            // open tier in value order. Example: NORMAL and ELITE open leaves normal and elite
            // coloured and epic grey. With no tier open, the tints stay as they were.
            foreach (DungeonBase.EDungeonDifficulty difficulty in difficulties)
            {
                if (SingletonConfig<DungeonManager>.Instance.IsDungeonOpen(DungeonSequence.dungeons.First(), difficulty))
                {
                    switch (difficulty)
                    {
                        case DungeonBase.EDungeonDifficulty.NORMAL:
                            normalButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0f);
                            eliteButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(1f);
                            epicButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(1f);
                            break;
                        case DungeonBase.EDungeonDifficulty.ELITE:
                            normalButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0f);
                            eliteButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0f);
                            epicButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(1f);
                            break;
                        case DungeonBase.EDungeonDifficulty.EPIC:
                            normalButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0f);
                            eliteButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0f);
                            epicButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0f);
                            break;
                    }

                }
            }

            // if we are opening this screen, but it's not because the player has just come back from the quest screen, then force the initial difficulty
            if (Singleton<QuestUI>.Instance && Singleton<QuestUI>.Instance.SM.CurrentState == "Inactive")
            {
                // A forced difficulty still goes through OpenDifficultyTab, so a closed or locked
                // tier shows a message instead of switching.
                if (ForceDifficultyNextOpen != null)
                {
                    OpenDifficultyTab(ForceDifficultyNextOpen.Value);
                }
                else
                {
                    OpenDifficultyTab(HighestDifficultyAvailable());
                }
                
            }
            // Cleared even when the quest screen was active and the value went unused.
            ForceDifficultyNextOpen = null;

            SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OpenDungeonScreen");

            // The lock overlay and extra greying run after the tab choice and the tint loop, so
            // the epic tab stays grey whenever the top tier is locked.
            if (epicDifficultyButton)
            {
                epicDifficultyButton.Lock.SetActive(DungeonSequence.lockHighestDifficulty);
            }
            if (DungeonSequence.lockHighestDifficulty)
            {
                epicButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(1f);
            }
        }
        else if (change.To == "Inactive")
        {
            // Transitions whose From is the empty string are skipped, so the close event and
            // listener removal follow only a real visit.
            if (change.From != string.Empty)
            {
                SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("CloseDungeonScreen");
                battleButton.onClick.RemoveAllListeners();
            }
        }
    }

    void Appeared()
    {
        // Forwards this screen's appear notification to FrontEnd's dungeons state machine;
        // Disappeared below does the same for disappear.
        Singleton<FrontEnd>.Instance.dungeons.SendEvent("Appeared");
    }

    void Disappeared()
    {
        Singleton<FrontEnd>.Instance.dungeons.SendEvent("Disappeared");
    }

    /// <summary>
    /// Builds the buy-more-keys text from the refill cost, the time to the next point and the time
    /// to full. One missing point is treated as covered by the recharge in progress, and the count
    /// is floored at 0. Example: max 10, stamina 6, next point in 120 s, refill 300 s: 4 short
    /// becomes 3, so full takes 120 + 900 = 1020 s.
    /// </summary>
    string NeedMoreStaminaString()
    {
        TimeSpan oneTimeSpan = new TimeSpan(0, 0, Singleton<Session>.Instance.Player.SecondsToMoreStamina);

        int staminaPointsShort = Singleton<Session>.Instance.Player.MaxStamina - Singleton<Session>.Instance.Player.Stamina;

        // we may already have some points that will recharge
        staminaPointsShort -= 1;
        if (staminaPointsShort < 0)
            staminaPointsShort = 0;

        TimeSpan allTimeSpan = new TimeSpan(0, 0, Singleton<Session>.Instance.Player.SecondsToMoreStamina + Singleton<Session>.Instance.Player.staminaPointRefillTime * staminaPointsShort);

        return string.Format("DC_BUY_MORE_KEYS".Localise(), Singleton<Session>.Instance.Player.staminaRefillCost, oneTimeSpan, allTimeSpan);
    }

    /// <summary>
    /// Size comes from the current Dungeon for the sequence's multiplayer mode, so Dungeon must be
    /// set before this is read.
    /// </summary>
    int TeamSize
    {
        get
        {
            return this.Dungeon.GetTeamSize(dungeonSequence.multiplayerMode);
        }
    }

    /// <summary>
    /// Common entry for battles and raids. It stops with a message if the team is incomplete, saves
    /// the team order, then calls PullStamina and continues in its callback. There, when stamina is
    /// short, the NotEnoughStamina onboarding event is tried first and the stamina offer opens only
    /// if that event returns false. Otherwise stamina is deducted locally before action runs.
    /// </summary>
    void DoChecksAndEnterBattle(Action action)
    {
        if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("DC_TEAM_INCOMPLETE".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
            return;
        }

        // The team order is saved before the stamina check, so it is stored even when the battle
        // does not start.
        Singleton<FrontEnd>.Instance.teamOrderWindow.SaveTeamOrder();

        int stamina_cost = dungeonSequence.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);
        if (this.Dungeon.overrideStaminaCost)
        {
            stamina_cost = this.Dungeon.staminaCost;
        }

        // The comparison and deduction happen inside the callback passed to PullStamina, using the
        // stamina_cost captured here.
        Singleton<Session>.Instance.Player.PullStamina(() =>
        {
            if (Singleton<Session>.Instance.Player.Stamina < stamina_cost)
            {
                if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("NotEnoughStamina"))
                {
                    SingletonConfig<Globals>.Instance.OpenStaminaOffer(true);
                }
                return;
            }

            Singleton<Session>.Instance.Player.Stamina -= stamina_cost;
            SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("GoToBattle");

            action();
        });
    }

    /// <summary>
    /// Challenge only when a Dungeon is set and flagged as a challenge dungeon; a null Dungeon
    /// counts as Campaign.
    /// </summary>
    DungeonFlow.EGameMode GetGameMode()
    {
        if (Dungeon != null && Dungeon.IsChallengeDungeon)
        {
            return DungeonFlow.EGameMode.Challenge;
        }
        else
        {
            return DungeonFlow.EGameMode.Campaign;
        }
    }

    /// <summary>
    /// Copies the selection into DungeonFlow and fills the player team. It then starts the crawl on
    /// FrontEnd and DungeonFlow, in that order, and logs analytics. It runs only as the action of
    /// DoChecksAndEnterBattle, after stamina has been taken.
    /// </summary>
    void StartBattle()
    {
        Singleton<DungeonFlow>.Instance.Dungeon = Dungeon;
        Singleton<DungeonFlow>.Instance.DungeonSequence = dungeonSequence;
        Singleton<DungeonFlow>.Instance.GameMode = GetGameMode();
        // A selection smaller than TeamSize initialises the team with size 1, and every selected
        // member is still added below. Example: TeamSize 3 with 2 heroes selected calls
        // Initialise(1), then adds both heroes.
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam.Count >= TeamSize)
            Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(TeamSize);
        else
            Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(1);

        // Auto-battle needs both the player's toggle and the current CanAutoBattle conditions.
        bool autoBattle = CanAutoBattle() && WantsToAutoBattle;

        foreach (var team_member in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
        {
            Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(team_member, autoBattle);
            Singleton<BragManager>.Instance.OnArchetypeChosen(team_member.Archetype);
        }

        Singleton<FrontEnd>.Instance.StartDungeonCrawl();
        Singleton<DungeonFlow>.Instance.StartDungeon();
        SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("StartDungeonCrawl");

        Analytics.OnCampaignStart(this.DungeonSequence, this.Dungeon, autoBattle);
    }

    /// <summary>
    /// Two-step button. With the team window closed, it opens team selection, unless an onboarding
    /// step blocks entry. With the window open, it runs the checks and starts the battle.
    /// </summary>
    public void Battle()
    {
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            DoChecksAndEnterBattle(StartBattle);
        }
        else
        {
            // An onboarding step implementing IPreventDungeonEntry can refuse this dungeon and
            // show its own message instead.
            Onboarding.IPreventDungeonEntry p = SingletonConfig<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IPreventDungeonEntry)) as Onboarding.IPreventDungeonEntry;

            if (p != null && p.CanEnterDungeon(this.Dungeon) == false)
                p.ShowMessage();
            else
            {
                // Resetting the alpha and the pending list makes Update fade the team panel in
                // from transparent.
                chooseTeamCanvas.alpha = 0f;
                waitingForGraphics.Clear();

                // VideoRewards is sent only when the EnterTeamBuilding event returns false.
                if (SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("EnterTeamBuilding") == false)
                    SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("VideoRewards");

                int teamSize = TeamSize;
                // Same rule as GetGameMode, read from this.Dungeon directly.
                DungeonFlow.EGameMode gameMode = this.Dungeon.IsChallengeDungeon ? DungeonFlow.EGameMode.Challenge : DungeonFlow.EGameMode.Campaign;
                Singleton<FrontEnd>.Instance.teamOrderWindow.Show(gameMode, teamSize, Singleton<Session>.Instance.Player.Archetypes, battleButton, TeamOrderLayout);

                UpdateTitle();
            }
        }
    }

    /// <summary>
    /// Callback run after raid rewards are given. It shows the received-rewards popup for the
    /// dungeon and monster categories, with each selected hero animating from its level in
    /// starting_levels to its current level. With runs remaining, it hides tap-to-continue and
    /// raids again after a delay; otherwise the popup waits for dismissal. It always pops the
    /// ConnectingUI pushed in Raid.
    /// </summary>
    void ShowRaidRewards()
    {
        List<string> stats = new List<string> { "dungeon", "monster" };
        float enter_delay = 0.3f;
        float delay_offset = 0.3f;

        GameObject rewards_ui_go = Instantiate(rewardsReceivedPrefab);
        RaidRewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RaidRewardsReceivedUI>();
        if (rewards_ui)
        {
            rewards_ui.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
            rewards_ui.GenerateUI(stats);

            foreach (var entry in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
            {
                GameObject hero_obj = Instantiate(rewardsHeroPrefab);
                HeroCollectionItem hero = hero_obj.GetComponent<HeroCollectionItem>();
                hero.Archetype = entry.Archetype;
                hero_obj.transform.SetParent(rewards_ui.heroLayout.transform, false);

                if (starting_levels.ContainsKey(entry.Archetype))
                {
                    // Same scale as starting_levels: level plus one, plus the fraction of
                    // experience toward the next level. Example: level 4 with 50 of 200 experience
                    // gives 5.25.
                    float final_experience = ((float)entry.Archetype.Level + 1) + ((float)entry.Archetype.Experience / (float)entry.Archetype.GetExperienceToNextLevel(entry.Archetype.Level));
                    hero.AnimateLevelUp(starting_levels[entry.Archetype], final_experience, enter_delay, delay_offset);
                }
            }

            if (Singleton<DungeonFlow>.Instance.NumberOfRuns > 0)
            {
                rewards_ui.tapToContinue.gameObject.SetActive(false);
                // The delay is 0.35 seconds per reward across both categories. Example: 6 rewards
                // give 2.1 seconds before the popup closes and the next raid starts.
                float lastReward = Singleton<ReceivedRewardsManager>.Instance.GetNumberOfRewards(stats) * 0.35f;
                StartCoroutine(CloseAndRaidAgain(rewards_ui_go, lastReward));
            }
            else
            {
                rewards_ui.SetupDismissButtons(() =>
                {
                    Destroy(rewards_ui_go);
                });
            }
        }

        Singleton<ConnectingUI>.Instance.Pop();
    }

    /// <summary>
    /// Waits, removes the popup and calls Raid again, so raids chain through GiveDungeonRewards and
    /// ShowRaidRewards while NumberOfRuns stays above 0.
    /// </summary>
    IEnumerator CloseAndRaidAgain(GameObject rewards_ui, float delayTime)
    {
        yield return new WaitForSeconds(delayTime);
        Destroy(rewards_ui);
        Raid();
    }

    /// <summary>
    /// Resolves a dungeon without playing it. After the shared checks, it queues an
    /// enter_dungeon_sequence packet, adjusts raid-key and dungeon counters locally, and queues a
    /// raid_dungeon packet plus one kill_enemy packet per combatant in every room. Monster rewards
    /// are granted locally as they are generated. The remaining rewards and the popup follow from
    /// the first packet's validator.
    /// </summary>
    public void Raid()
    {
        if (Dungeon == null)
        {
            return;
        }

        // The team is filled before the stamina checks, with auto-battle set on every member; the
        // size rule is the same as in StartBattle.
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam.Count >= TeamSize)
            Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(TeamSize);
        else
            Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(1);

        foreach (var team_member in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
        {
            Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(team_member, true);
        }

        // Battle goes here
        DoChecksAndEnterBattle(() =>
        {
            // Pushed here; popped in ShowRaidRewards or when the server's stamina cost disagrees.
            Singleton<ConnectingUI>.Instance.Push();

            // This looks gross, but it's worth seeing how it pans out.
            Singleton<ReceivedRewardsManager>.Instance.Clear("dungeon");
            Singleton<ReceivedRewardsManager>.Instance.Clear("monster");

            List<string> archetypes = new List<string>();
            // starting_levels is replaced on every raid and filled before any packet is queued or
            // any reward is given in this method.
            starting_levels = new Dictionary<Archetype, float>();

            foreach (var entry in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
            {
                archetypes.Add(entry.Archetype.Id);

                float starting_experience = ((float)entry.Archetype.Level + 1) + ((float)entry.Archetype.Experience / (float)entry.Archetype.GetExperienceToNextLevel(entry.Archetype.Level));
                // Dictionary.Add throws on a repeated key, so each archetype may appear only once
                // in the selection.
                starting_levels.Add(entry.Archetype, starting_experience);
            }

            CommandManager.Command enter_dungeon_sequence = new CommandManager.Command();
            enter_dungeon_sequence.cmd = "enter_dungeon_sequence";
            enter_dungeon_sequence.args.Add("dungeon_sequence", DungeonSequence.Id);
            enter_dungeon_sequence.args.Add("dungeon", Dungeon.Id);
            enter_dungeon_sequence.args.Add("difficulty", Singleton<DungeonFlow>.Instance.Difficulty);
            enter_dungeon_sequence.args.Add("raid", true);
            CommandManager.Packet enter_dungeon_seq_packet = new CommandManager.Packet();
            enter_dungeon_seq_packet.commands.Add(enter_dungeon_sequence);
            // The validator reads the first command's resp object from the JSON array and compares
            // its cost with the local cost rule. On a match it pulls stamina, gives rewards with
            // ShowRaidRewards as callback, refreshes the team window, reports quest progress and
            // analytics, and clears both reward categories. On a mismatch it only logs and pops
            // the ConnectingUI. It returns whether the costs match.
            enter_dungeon_seq_packet.validate = (object response) =>
            {
                Debug.Log("Server  response: " + response);
                Newtonsoft.Json.Linq.JArray parsed_response = response as Newtonsoft.Json.Linq.JArray;

                var start_dungeon_response = parsed_response[0]["resp"] as Newtonsoft.Json.Linq.JObject;
                int server_stamina_cost = (int)start_dungeon_response["cost"];

                int local_stamina_cost = DungeonSequence.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);
                if (this.Dungeon.overrideStaminaCost)
                {
                    local_stamina_cost = this.Dungeon.staminaCost;
                }

                if (server_stamina_cost != local_stamina_cost)
                {
                    Debug.Log("Expected: " + local_stamina_cost + ", Server: " + server_stamina_cost);
                    Singleton<ConnectingUI>.Instance.Pop();
                }
                else
                {
                    Singleton<Session>.Instance.Player.PullStamina();
                    Singleton<Session>.Instance.Player.GiveDungeonRewards(Dungeon, archetypes, ShowRaidRewards);
                    Singleton<FrontEnd>.Instance.teamOrderWindow.Refresh();
                    SingletonConfig<QuestManager>.Instance.OnDungeonComplete(Dungeon, true);
                    Analytics.OnCampaignRaid(this.DungeonSequence, this.Dungeon);
                    Analytics.OnRaidRewards();
                    Singleton<ReceivedRewardsManager>.Instance.Clear("dungeon");
                    Singleton<ReceivedRewardsManager>.Instance.Clear("monster");
                }

                return server_stamina_cost == local_stamina_cost;
            };
            Singleton<CommandManager>.Instance.AddPacket(enter_dungeon_seq_packet);

            // These counters change locally as soon as the packets are queued, before any server
            // response arrives.
            Singleton<Session>.Instance.Player.RaidKeys -= 1;
            Singleton<Session>.Instance.Player.TotalRaidKeysSpent += 1;
            Singleton<Session>.Instance.Player.TotalCampaignDungeonsEntered += 1;
            Singleton<Session>.Instance.Player.TotalCampaignDungeonsWon += 1;

            CommandManager.Command raid_dungeon = new CommandManager.Command();
            raid_dungeon.cmd = "raid_dungeon";
            raid_dungeon.args.Add("dungeon", Dungeon.Id);
            CommandManager.Packet raid_dungeon_packet = new CommandManager.Packet();
            raid_dungeon_packet.commands.Add(raid_dungeon);
            // The raid_dungeon validator expects raidkeys in the response to equal 1, the one key
            // taken locally, and only logs when it differs.
            raid_dungeon_packet.validate = (object response) =>
            {
                Debug.Log("Server  response: " + response);
                Newtonsoft.Json.Linq.JArray parsed_response = response as Newtonsoft.Json.Linq.JArray;

                var start_dungeon_response = parsed_response[0]["resp"] as Newtonsoft.Json.Linq.JObject;
                int server_raid_key_count = (int)start_dungeon_response["raidkeys"];

                int local_raid_key_count = 1; // 1 raid key gets taken from our Player

                if (server_raid_key_count != local_raid_key_count)
                {
                    Debug.Log("Expected: " + local_raid_key_count + ", Server: " + server_raid_key_count);
                }

                return server_raid_key_count == local_raid_key_count;
            };
            Singleton<CommandManager>.Instance.AddPacket(raid_dungeon_packet);


            // One kill_enemy packet per combatant carries the ids of the rewards generated for it,
            // a factor of 1, its level and the team's archetype ids; its validator always returns
            // true.
            for (int i = 0; i < Dungeon.GetRoomCount(); i++)
            {
                var room = Dungeon.GetRoom(i);

                foreach (var combatant_data in room.combatants)
                {
                    // Monster level is the combatant's offset added to the dungeon's reward level
                    // for the difficulty. Example: offset 2 at reward level 10 gives 12.
                    int monster_level = combatant_data.levelOffset + Dungeon.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty);

                    // Generate rewards
                    List<string> generated_rewards = new List<string>();
                    foreach (var reward in Reward.GetSortedRewards(combatant_data.combatant))
                    {
                        // Sorted rewards are granted under the monster category, which
                        // ShowRaidRewards later displays. Feeder card rewards are granted too but
                        // are not listed in the packet.
                        reward.GiveReward("monster", monster_level, false, true);
                        generated_rewards.Add(reward.Id);
                    }

                    foreach (var feeder_card_reward in combatant_data.combatant.GetComponents<FeederCardReward>())
                    {
                        feeder_card_reward.GiveReward("monster");
                    }

                    float credits_factor = 1f;

                    CommandManager.Command kill_enemy = new CommandManager.Command();
                    kill_enemy.cmd = "kill_enemy";
                    kill_enemy.args.Add("rewards", generated_rewards);
                    kill_enemy.args.Add("factor", credits_factor);
                    kill_enemy.args.Add("level", monster_level);
                    kill_enemy.args.Add("archetypes", archetypes);
                    CommandManager.Packet kill_enemy_packet = new CommandManager.Packet();
                    kill_enemy_packet.commands.Add(kill_enemy);
                    kill_enemy_packet.validate = (object response) =>
                    {
                        Debug.Log("Server  response: " + response);
                        return true;
                    };
                    Singleton<CommandManager>.Instance.AddPacket(kill_enemy_packet);
                }
            }

            // Decremented after all packets are queued; ShowRaidRewards reads the remaining count
            // to decide whether to chain another raid.
            if (Singleton<DungeonFlow>.Instance.NumberOfRuns > 0)
            {
                Singleton<DungeonFlow>.Instance.NumberOfRuns--;
            }
        });
    }

    /// <summary>
    /// When CanAutoBattle allows it, toggles and saves the per-mode auto-battle preference.
    /// Otherwise it explains why, reporting an incomplete team in place of the generic locked
    /// message.
    /// </summary>
    public void OnTapAutoBattle()
    {
        if (CanAutoBattle())
        {
            WantsToAutoBattle = !WantsToAutoBattle;

            int intWantsToAutoBattle = (WantsToAutoBattle) ? 1 : 0;
            PlayerPrefs.SetInt("AutoBattle" + GetGameMode().ToString(), intWantsToAutoBattle);
            // PlayerPrefs.Save writes the preference to disk now rather than on application quit.
            PlayerPrefs.Save();

            autoBattleOnOffText.text = WantsToAutoBattle ? "CAMPAIGN_AUTO_PLAY_ON".Localise() : "CAMPAIGN_AUTO_PLAY_OFF".Localise();
            autoBattleOnOffImage.sprite = WantsToAutoBattle ? autoBattleOnSprite : autoBattleOffSprite;
        }
        else
        {
            string lockReason = "DC_AUTO_BATTLE_LOCKED".Localise();
            if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
            {
                lockReason = "DC_TEAM_INCOMPLETE".Localise();
            }
            Singleton<MessageBoxManager>.Instance.Enqueue(lockReason, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
        }

    }

    public void OnTapInfo()
    {
        // Opens the objectives popup for the current Dungeon on the FrontEnd canvas;
        // SetAsLastSibling draws it above the canvas's other children.
        GameObject go = GameObject.Instantiate(objectivesScreenPrefab);
        CampaignObjectivesPopUp objectives = go.GetComponent<CampaignObjectivesPopUp>();
        if (objectives)
        {
            objectives.Dungeon = Dungeon;
        }
        go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
        go.transform.SetAsLastSibling();
    }

    public void OnTapMulti()
    {
        // A non-empty key from CanAccessMulti is localised and shown. An empty key opens the
        // multi-raid popup for the current Dungeon, drawn on top the same way as OnTapInfo.
        if (CanAccessMulti() != string.Empty)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(CanAccessMulti().Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
        }
        else
        {
            GameObject go = GameObject.Instantiate(multiRaidBattlePrefab);
            MultiRaidBattleUI multiRaidBattle = go.GetComponent<MultiRaidBattleUI>();
            if (multiRaidBattle)
            {
                multiRaidBattle.Dungeon = Dungeon;
            }
            go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
            go.transform.SetAsLastSibling();
        }
    }

    public void MoreLoot()
    {
        // Starts the rewarded video for the campaign premium-rewards placement; any bonus shows up
        // through the advertising timer that Update and IsBonusLootActive read.
        SingletonConfig<Shop>.Instance.GetComponent<Advertising>().ShowRewardedVideo("EnableCampaignPremiumRewards");
    }

    public void ShowInfoMessage()
    {
        Singleton<MessageBoxManager>.Instance.Enqueue("DOUBLE_LOOT_INFO_BUTTON".Localise(), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
    }

    /// <summary>
    /// Shows collected stars over maximum stars, for example 45/90; maxStars is filled through the
    /// ref argument.
    /// </summary>
    public void UpdatePlayerDungeonStars()
    {
        int maxStars = 0;
        int playerStars = 0;
        playerStars = SingletonConfig<DungeonManager>.Instance.GetPlayerCollectedStars(ref maxStars);

        this.playerStars.text = string.Format("{0}/{1}", playerStars, maxStars);
    }
}
