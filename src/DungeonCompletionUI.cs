/*
 * Drives the results screen shown after a battle. It steps through a small set of screens (stars,
 * hero levels, guild-war brag and score, finished) and picks what to show from the game mode and
 * outcome held by shared singletons. Show resets the panels, picks the first screen and fills the
 * reward collection. Each assignment to CurrentScreen re-applies the visibility rules registered
 * in Awake and runs that screen's setup. The ok button, the well-of-war button and a timed Invoke
 * all advance through OnClickedOk until its last step calls onDismiss, which leads to
 * ReturnToFrontEnd; SetPitInfo separately fills the leaderboard panel.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using AdvancedInspector;
using System;
using System.Collections.Generic;
using Onboarding;
using UnityEngine.Events;
using System.Linq;

/// <summary>
/// Awake registers every visibility rule and the ok handler, so Show and CurrentScreen assignments
/// rely on Awake having run first. Screen state lives in currentScreen and ShowingUpgradePrompt,
/// and the visibility predicates read both.
/// </summary>
public class DungeonCompletionUI : MonoBehaviour {
	
	/// <summary>
	/// Listed in the order OnClickedOk normally visits them. STARS leads to BRAG in guild-war
	/// battles and to HERO_LEVEL otherwise, BRAG goes to GUILD_WARS in guild-war battles, and
	/// HERO_LEVEL goes to FINISHED. GUILD_WARS and FINISHED both fall into OnClickedOk's closing
	/// branch.
	/// </summary>
	private enum EScreen {
		STARS,
		HERO_LEVEL,
		GUILD_WARS,
		BRAG,
		FINISHED
	}

	public GameObject victoryLogo;
	public GameObject lossLogo;
	public Button ok;
	public GameObject tapToContinue;
	public RewardCollection rewardCollection;
	public GameObject rewardLayout;
	public Image rewardLayoutTitleBackground;
	
	/// <summary>
	/// Title background sprites for the reward strip: Show starts with the gained one, and the
	/// gauntlet branch swaps in gathered on a win or lost on a loss.
	/// </summary>
	[SerializeField]
	Sprite rewardLayoutTitleGained;
	
	[SerializeField]
	Sprite rewardLayoutTitleGathered;
	
	[SerializeField]
	Sprite rewardLayoutTitleLost;

	public TextMeshProUGUI rewardLayoutTitleText;
	/// <summary>
	/// Show sets its alpha to 0 for gauntlet results, and Update then moves it toward 1 while the
	/// reward collection reports ready.
	/// </summary>
	public CanvasGroup rewardLayoutCanvasGroup;
	public GauntletFloorRoomsDisplay gauntletRoomDisplay;
	public GameObject messagesObject;
	public GameObject starsObject;
    public GameObject upgradePrompt;
	public HorizontalLayoutGroup heroLayout;
	public Image heroLayoutBackgroundImage;
	public GameObject HeroPrefab;
	public RectTransform content;
	public Transform textList;
	public GameObject textPrefab;

    /// <summary>
    /// These are parallel arrays indexed 0 to 2 by the star loop in the STARS setup, so each needs
    /// at least three entries, and ObjectiveText[i] pairs with star i.
    /// </summary>
    public UnityEngine.UI.Image[] TopStars;
    public UnityEngine.UI.Image[] ObjectiveStars;
    public TextMeshProUGUI[] ObjectiveText;

    public GameObject starEarnedPrefab;

    public Sprite unfilledStarSprite;
    public Sprite filledStarSprite;

    public GameObject pitResults;
    public GameObject rankInfo;
    public TextMeshProUGUI basePointsEarned;
    public TextMeshProUGUI winStreakPointsEarned;
    public GameObject winStreakPointsEntry;
    public Transform leaderboardContainer;
    public GameObject leaderboardEntryPrefab;
    public Sprite rankChangeIconUp;
    public Sprite rankChangeIconDown;

    /// <summary>
    /// Holds the visibility rules added in Awake. Its Update runs every frame from Update, after
    /// each screen change, and after Show picks a screen.
    /// </summary>
    ActivationController activation = new ActivationController();

    /// <summary>
    /// Maps each text field to a function whose result Update writes into it every frame. Show
    /// fills it for dynamic messages and clears it at the start of each call.
    /// </summary>
    Dictionary<TextMeshProUGUI, Func<string>> dyanmicText = new Dictionary<TextMeshProUGUI, Func<string>>();

	/// <summary>
	/// These timings are passed to rewardCollection.Reveal on the hero-level screen and for
	/// gauntlet wins.
	/// </summary>
	public float PerRewardDelay;
	public float RewardAppearTime;
	public AudioSource RewardAudio;

	public Button BackToMapButton;
	public Button MainMenuButton;
	public Button PlayAgainButton;
	public GameObject ButtonSpace;
	public TextMeshProUGUI PlayAgainKeys;
    public Button ReviveButton;
    public TextMeshProUGUI ReviveGemsText;

    public GameObject Stamina;
    public TMPro.TextMeshProUGUI StaminaValue;

    public TextMeshProUGUI moreLootUntil;

    public GameObject duelElements;
    public Transform duelHeroContainer1;
    public Transform duelHeroContainer2;
    public Image duelPlayerRank1;
    public Image duelPlayerRank2;
    public Text duelPlayerName1;
    public Text duelPlayerName2;
    public TextMeshProUGUI duelPlayerWinLoss1;
    public TextMeshProUGUI duelPlayerWinLoss2;

    /// <summary>
    /// Used for the duel win/loss labels: the winning side's label gets winColor and the other gets
    /// loseColor.
    /// </summary>
    public Color winColor;
    public Color loseColor;

    // Guild Wars - Brag
    public GameObject bragLayout;
    public Text bragDetails;
    public GameObject battleKeysContainer;
    public TextMeshProUGUI battleKeysEarned;
    public TextMeshProUGUI remainingKeys;

    // Guild Wars - Score Breakdown
    public GameObject guildWarsLayout;
    public GameObject scoreBreakdown;
    public GameObject upgradeButtons;
    public Button upgradeHeroButton;
    public Button upgradeCardsButton;
    public TextMeshProUGUI battleScore;
    public GameObject bragBonus;
    public TextMeshProUGUI bragBonusScore;
    public GameObject cardBonus;
    public TextMeshProUGUI cardBonusScore;
    public TextMeshProUGUI totalBattleScore;
    public TextMeshProUGUI totalGuildScore;
    public Transform bragCardPosition;
    public Button wellOfWarButton;
    public TextMeshProUGUI bragCardMultiplier;

    /// <summary>
    /// True after a loss in Campaign, Challenge or Arena, or while a GauntletUI instance exists
    /// with its state machine in the "Defeat" state. It is evaluated on each read, so it reflects
    /// the singletons at that moment.
    /// </summary>
    private bool ShouldShowUpgradePrompt
    {
        get
        {
            if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Campaign ||
                Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Challenge ||
                Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena)
            {
                if(!Singleton<DungeonFlow>.Instance.Success)
                {
                    return true;
                }
            }

            if(Singleton<GauntletUI>.Instance && GauntletUI.SM.CurrentState == "Defeat")
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Set when the player clicks through FINISHED while ShouldShowUpgradePrompt holds. It swaps
    /// the reward layout for the upgrade prompt and lets CanPlayAgain pass; only Awake resets it.
    /// </summary>
    private bool ShowingUpgradePrompt = false;

	/// <summary>
	/// Registers the visibility rules, each a predicate over the current screen, game mode and
	/// outcome. It then applies them once and sets onDismiss to ReturnToFrontEnd.
	/// </summary>
	void Awake()
    {
        ShowingUpgradePrompt = false;

        // When no DungeonFlow exists at Awake, neither logo gets a rule, so their active state
        // stays as authored.
        if (Singleton<DungeonFlow>.Instance)
        {
            activation.Add(victoryLogo, ()=>Singleton<DungeonFlow>.Instance.Success, false);
            activation.Add(lossLogo, () => !Singleton<DungeonFlow>.Instance.Success, false);
        }

        activation.Add(starsObject, ()=>CurrentScreen == EScreen.STARS, false);
		// The hero strip shows on the hero-level, guild-wars and finished screens, but only once
		// it has children, and never in guild duels, where duelElements holds the heroes instead.
		activation.Add(this.heroLayout.gameObject, ()=>(CurrentScreen == EScreen.HERO_LEVEL || CurrentScreen == EScreen.FINISHED || CurrentScreen == EScreen.GUILD_WARS) && this.heroLayout.transform.childCount > 0 
            && Singleton<DungeonFlow>.Instance.GameMode != DungeonFlow.EGameMode.GuildDuel, false); //hide the hero layout when doing guild duel

		// The reward strip and its title background share one condition and give way to the
		// upgrade prompt once ShowingUpgradePrompt is set.
		activation.Add(rewardLayout, () => (CurrentScreen == EScreen.HERO_LEVEL || CurrentScreen == EScreen.FINISHED) && ShowingUpgradePrompt == false, false);
		activation.Add(rewardLayoutTitleBackground.gameObject, () => (CurrentScreen == EScreen.HERO_LEVEL || CurrentScreen == EScreen.FINISHED) && ShowingUpgradePrompt == false, false);
		activation.Add(gauntletRoomDisplay.gameObject, () => (CurrentScreen == EScreen.HERO_LEVEL || CurrentScreen == EScreen.FINISHED) && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet , false);
        activation.Add(upgradePrompt, ()=>CurrentScreen == EScreen.FINISHED && ShowingUpgradePrompt, false);
        activation.Add(duelElements, ()=>(CurrentScreen == EScreen.HERO_LEVEL || CurrentScreen == EScreen.FINISHED) && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildDuel, false);

        // The brag id is read once here and captured by the brag rule, so a later change to
        // EventBragId does not affect that rule.
        string guildWarBragId = SingletonConfig<GuildWarController>.Instance.EventBragId;
        activation.Add(bragLayout, () => CurrentScreen == EScreen.BRAG && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle && Singleton<BragManager>.Instance.IsBragCompleted(guildWarBragId), false);
        activation.Add(guildWarsLayout, () => CurrentScreen == EScreen.GUILD_WARS && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle, false);
		// Play Again and Back to Map share one predicate: CanPlayAgain, no close step on the
		// dungeon sequence, and NumberOfRuns of 0.
		activation.Add (PlayAgainButton.gameObject, () => CanPlayAgain() && Singleton<DungeonFlow>.Instance.DungeonSequence.stepClose == null && Singleton<DungeonFlow>.Instance.NumberOfRuns == 0, false);
		// Revive appears only for a lost gauntlet dungeon while no GauntletUI is open, and its
		// clicks go straight to the Gauntlet's BuyRevive.
		activation.Add (ReviveButton.gameObject, () => Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet && !Singleton<DungeonFlow>.Instance.Success && (Singleton<GauntletUI>.Instance == null || !Singleton<GauntletUI>.Instance.IsOpen()), false);
        ReviveButton.onClick.AddListener(SingletonConfig<Gauntlet>.Instance.BuyRevive);
        activation.Add(BackToMapButton.gameObject, () => CanPlayAgain() && Singleton<DungeonFlow>.Instance.DungeonSequence.stepClose == null && Singleton<DungeonFlow>.Instance.NumberOfRuns == 0, false);
		activation.Add(MainMenuButton.gameObject, () => CanPlayAgain() && Singleton<DungeonFlow>.Instance.NumberOfRuns == 0, false);
		// Tap-to-continue uses the inverse of the main-menu button's replay condition. With
		// NumberOfRuns at 0 exactly one of the two is shown, and with runs pending neither is.
		activation.Add(tapToContinue.gameObject, () => !CanPlayAgain() && Singleton<DungeonFlow>.Instance.NumberOfRuns == 0, false);
		activation.Add(Stamina, () => CanPlayAgain(), false);
		// The more-loot timer row needs the replay conditions, the "UnlockMoreLootButton"
		// onboarding step, and an advert timer for premium rewards with seconds left.
		activation.Add(moreLootUntil.transform.parent.gameObject , ()=>CanPlayAgain() 
            && SingletonConfig<OnboardingManager>.Instance.HasCompleted("UnlockMoreLootButton") 
            && SingletonConfig<Shop>.Instance.GetComponent<Advertising>().GetSecondsLeft(Advertising.Action.EnableCampaignPremiumRewards) > 0, false);
		// && binds tighter than ||, so the space shows when a sequence exists with no close step,
		// or whenever the revive button is active in the hierarchy.
		activation.Add(ButtonSpace.gameObject, () => Singleton<DungeonFlow>.Instance.DungeonSequence != null && Singleton<DungeonFlow>.Instance.DungeonSequence.stepClose == null || ReviveButton.gameObject.activeInHierarchy, false);

		// Listeners are cleared first so the handler is attached once. A click only advances when
		// the replay buttons are not shown and no automatic runs are pending; in those states the
		// buttons or the timed Invoke drive progress instead.
		ok.onClick.RemoveAllListeners();
		ok.onClick.AddListener(delegate()
        {
            if(!CanPlayAgain() && Singleton<DungeonFlow>.Instance.NumberOfRuns == 0)
            {
                OnClickedOk();
            }
        }); 

		// Applies the rules once so the objects start in the right state before the first Update.
		activation.Update();

        onDismiss = delegate ()
        {
            ReturnToFrontEnd();
        };
    }

	/// <summary>
	/// Builds a display card: a new Globals card button under parent at localPosition, holding a
	/// copy of reference set to maxed-out. Any child of the copy carrying a Targeting component is
	/// switched off. Returns the button's GameObject; the guild-wars screen uses this for the brag
	/// card.
	/// </summary>
	GameObject InstantiateCard(GameObject reference, Transform parent, UnityEngine.Vector3 localPosition)
	{
		GameObject card_go = GameObject.Instantiate(SingletonConfig<Globals>.Instance.cardPrefab);
		CardButtonNew card_button = card_go.GetComponent<CardButtonNew>();
		card_button.transform.SetParent(parent.transform, false);
		card_button.transform.localPosition = localPosition;

		if (card_button)
		{
			GameObject display_item = GameObject.Instantiate(reference);
			display_item.GetComponent<Card>().SetAllMaxedOut();
			
			// Only direct children are checked, since enumerating a Transform does not descend
			// into grandchildren.
			foreach (Transform item in display_item.transform)
			{
				if (item.GetComponent<Targeting>() != null)
				{
					item.gameObject.SetActive(false);
				}
			}
			
			display_item.transform.SetParent(card_button.transform, false);
			Card display_card = display_item.GetComponent<Card>();
			card_button.SetCard(display_card);
		}

        return card_go;
	}

	void Start()
    {
    }

    /// <summary>
    /// Opens a card details window parented to this screen in card-pack-opening mode. Tapping the
    /// window, tapping its tap-to-continue button, or closing it through the button-input manager
    /// each destroy it.
    /// </summary>
    private void ShowCardDetails(Card card)
    {
        GameObject card_details = GameObject.Instantiate(Globals.GetGlobals().cardDetailsWindow);
        card_details.transform.SetParent(transform, false);
        card_details.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
        card_details.GetComponent<CardDetails>().Card = card;
        card_details.GetComponent<Button>().onClick.AddListener(() => { GameObject.Destroy(card_details); });
        card_details.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() => { GameObject.Destroy(card_details); });
        Singleton<ButtonInputManager>.Instance.AddUIToClose(card_details.GetComponent<CardDetails>());
        card_details.GetComponent<CardDetails>().onClose = delegate () { GameObject.Destroy(card_details); };
    }

	/// <summary>
	/// Called when the player leaves the finished screen. Awake sets it to ReturnToFrontEnd; it is
	/// public and may be replaced.
	/// </summary>
	public System.Action onDismiss;

    /// <summary>
    /// Advances one step of the screen sequence described on EScreen. From GUILD_WARS or FINISHED
    /// it reports the battle end to BragManager, then either raises the upgrade prompt for the
    /// first time or invokes onDismiss. It is also reached through a string-named Invoke, so
    /// renaming it breaks the automatic-run timer.
    /// </summary>
    public void OnClickedOk()
    {

        if (CurrentScreen == DungeonCompletionUI.EScreen.STARS)
        {
            if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
                CurrentScreen = DungeonCompletionUI.EScreen.BRAG;
            else
                CurrentScreen = DungeonCompletionUI.EScreen.HERO_LEVEL;
        }
        else if (CurrentScreen == EScreen.BRAG)
        {
            // Guild Wars will show next
            if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
                CurrentScreen = DungeonCompletionUI.EScreen.GUILD_WARS;
            else
                CurrentScreen = DungeonCompletionUI.EScreen.HERO_LEVEL;
        }
        else if (CurrentScreen == DungeonCompletionUI.EScreen.HERO_LEVEL)
        {
            CurrentScreen = DungeonCompletionUI.EScreen.FINISHED;

            // Skipping ahead stops any running reveal tweens on the rewards and snaps each one to
            // full scale, so the finished screen shows them settled.
            int l = rewardCollection.transform.childCount;

            for (int i = 0; i < l; ++i)
            {
                RectTransform t = rewardCollection.transform.GetChild(i).transform as RectTransform;
                iTween.Stop(t.gameObject);
                t.localScale = UnityEngine.Vector3.one;
            }

        }
        else
        {
            // This report is made on every click that reaches this branch, including the click
            // that only raises the upgrade prompt.
            Singleton<BragManager>.Instance.OnBattleEnd(
                Singleton<DungeonFlow>.Instance.GameMode,
                Singleton<DungeonFlow>.Instance.Success
            );

            // After a loss, closing takes two clicks. The first sets ShowingUpgradePrompt, which
            // swaps the rewards for the prompt; the next finds it set and dismisses.
            if (ShouldShowUpgradePrompt && ShowingUpgradePrompt == false)
            {
                ShowingUpgradePrompt = true;
            }
            else if (onDismiss != null)
            {
                onDismiss.Invoke();
            }
        }
    }

    /// <summary>
    /// True only when all of these hold: the FINISHED screen, the upgrade prompt either not needed
    /// or already shown, a dungeon sequence present, Campaign or Challenge mode, and the
    /// "CanReplayDungeons" onboarding step completed. Several visibility rules and Update's cost
    /// label depend on it.
    /// </summary>
    public bool CanPlayAgain()
    {
        if (CurrentScreen == EScreen.FINISHED)
        {
            if (ShouldShowUpgradePrompt == false || ShowingUpgradePrompt == true) 
            {
                if (Singleton<DungeonFlow>.Instance.DungeonSequence)
                {
                    if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Campaign || Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Challenge)
                    {
                        if (SingletonConfig<OnboardingManager>.Instance.HasCompleted("CanReplayDungeons"))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        
        return false;
    }

    /// <summary>
    /// With no Game instance, the hero management screen opens directly; otherwise DungeonFlow is
    /// flagged to open it later. Either way OnClickedOk then advances, so from GUILD_WARS this
    /// closes the results.
    /// </summary>
    public void OnClickUpgradeTeam()
    {
        if (Game.Instance)
        {
            Singleton<DungeonFlow>.Instance.OpenTeamUpgrade = true;
        }
        else
        {
            Singleton<HeroManagementUI>.Instance.Open();
        }

        OnClickedOk();
    }

    /// <summary>
    /// Works like OnClickUpgradeTeam, but targets card management.
    /// </summary>
    public void OnClickUpgradeCards()
    {
        if (Game.Instance)
        {
            Singleton<DungeonFlow>.Instance.OpenCardUpgrade = true;
        }
        else
        {
            Singleton<HeroManagementUI>.Instance.Open(HeroManagementUI.EMode.CardManagement);
        }

        OnClickedOk();
    }

	/// <summary>
	/// Starts at STARS. This is the only place the field is set directly; every other change goes
	/// through CurrentScreen so the rules and the screen setup run.
	/// </summary>
	EScreen currentScreen = EScreen.STARS;
	EScreen CurrentScreen
	{
		get
		{
			return currentScreen;
		}
		// Every assignment, even of the current value, re-applies the visibility rules and re-runs
		// the setup for that screen.
		set
		{
			currentScreen = value;
			activation.Update();

			if (currentScreen == EScreen.HERO_LEVEL)
			{
				// Both delays are passed to each hero's AnimateLevelUp.
				float initialDelay = 0.30f;
				float staggerDelay = 0.30f;
				
				if (Singleton<DungeonFlow>.Instance)
				{
					if(Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildDuel)
					{
						// Guild duels fill two separate containers instead of heroLayout: the
						// player's team goes in the first and the opponent's team in the second.
						foreach(CombatTeamMember mem in Singleton<DungeonFlow>.Instance.PlayerTeam.Members)
						{
							GameObject collection_go = GameObject.Instantiate(HeroPrefab);
							HeroCollectionItem collection = collection_go.GetComponent<HeroCollectionItem>();
							collection.Archetype = mem.Archetype;
							collection_go.transform.SetParent(duelHeroContainer1.transform, false);
						}
						foreach(CombatTeamMember mem in Singleton<DungeonFlow>.Instance.OpponentTeam.Members)
						{
							GameObject collection_go = GameObject.Instantiate(HeroPrefab);
							HeroCollectionItem collection = collection_go.GetComponent<HeroCollectionItem>();
							collection.Archetype = mem.Archetype;
							collection_go.transform.SetParent(duelHeroContainer2.transform, false);
						}
						// The two labels are always opposite. On a win the player's side reads
						// winner in winColor and the opponent's reads loser in loseColor; on a
						// loss this is reversed.
						this.duelPlayerWinLoss1.text = Singleton<DungeonFlow>.Instance.Success ? "GUILD_DUEL_WINNER".Localise() : "GUILD_DUEL_LOSER".Localise();
                        this.duelPlayerWinLoss1.color = Singleton<DungeonFlow>.Instance.Success ? winColor : loseColor;
                        this.duelPlayerWinLoss2.text = Singleton<DungeonFlow>.Instance.Success ? "GUILD_DUEL_LOSER".Localise() : "GUILD_DUEL_WINNER".Localise();
                        this.duelPlayerWinLoss2.color = Singleton<DungeonFlow>.Instance.Success ? loseColor : winColor;
                        if (SingletonConfig<GuildController>.Instance.PlayerGuild != null)
                        {
                            // Rank stars come from memberStars, indexed by each member's guild
                            // position. A side whose player is not found in the player's guild
                            // keeps its current sprite.
                            GuildMember guild_member = SingletonConfig<GuildController>.Instance.PlayerGuild.GetMember(SingletonConfig<GuildController>.Instance.opponentPlayer.playerId);
                            if (guild_member != null)
                            {
                                duelPlayerRank2.sprite = SingletonConfig<GuildController>.Instance.memberStars[(int)guild_member.position];
                            }
                            guild_member = SingletonConfig<GuildController>.Instance.PlayerGuild.GetMember(Singleton<Session>.Instance.PlayerId);
                            if (guild_member != null)
                            {
                                duelPlayerRank1.sprite = SingletonConfig<GuildController>.Instance.memberStars[(int)guild_member.position];
                            }
                        }
                        this.duelPlayerName1.text = Singleton<Session>.Instance.Player.PlayerName;
                        if (SingletonConfig<GuildController>.Instance.opponentPlayer != null)
                        {
                            this.duelPlayerName2.text = SingletonConfig<GuildController>.Instance.opponentPlayer.player.PlayerName;
                        }
					}
					else if(Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet )
					{
						// Gauntlet heroes come from the current attempt's archetypes rather than
						// from the combat team. Heroes with no health left are desaturated and
						// crossed out.
						foreach(Archetype mem in SingletonConfig<Gauntlet>.Instance.CurrentAttempt.archetypes)
						{
							GameObject collection_go = GameObject.Instantiate(HeroPrefab);
							HeroCollectionItem collection = collection_go.GetComponent<HeroCollectionItem>();
							collection.Archetype = mem;
							collection_go.transform.SetParent(heroLayout.transform, false);
							
							if (Singleton<DungeonCompletion>.Instance.StartingLevels.ContainsKey(mem))
							{
								// The target level is Level + 1 plus the fractional progress
								// toward the next level. For Level 4 with 50 experience and 200
								// needed, next is 4 + 1 + 0.25 = 5.25. Only heroes with a recorded
								// starting level animate.
								float next = mem.Level + 1 + (float)mem.Experience / (float)mem.GetExperienceToNextLevel(mem.Level);
								
								collection.AnimateLevelUp(Singleton<DungeonCompletion>.Instance.StartingLevels[mem], next, initialDelay, staggerDelay);
							}

							if(SingletonConfig<Gauntlet>.Instance.GetHealth(mem) <= 0)
							{
								collection.DesaturateAndShowCross();
							}
						}
					}
					else
					{
		                foreach (CombatTeamMember mem in Singleton<DungeonFlow>.Instance.PlayerTeam.Members)
		                {
		                    GameObject collection_go = GameObject.Instantiate(HeroPrefab);
		                    HeroCollectionItem collection = collection_go.GetComponent<HeroCollectionItem>();
		                    collection.Archetype = mem.Archetype;
		                    collection_go.transform.SetParent(heroLayout.transform, false);
		
		                    if (Singleton<DungeonCompletion>.Instance.StartingLevels.ContainsKey(mem.Archetype))
		                    {
		                        float next = mem.Archetype.Level + 1 + (float)mem.Archetype.Experience / (float)mem.Archetype.GetExperienceToNextLevel(mem.Archetype.Level);

		                        collection.AnimateLevelUp(Singleton<DungeonCompletion>.Instance.StartingLevels[mem.Archetype], next, initialDelay, staggerDelay);
		                    }
		                }
					}
				}
				
				// The reveal's completion callback moves on to FINISHED, and with no reward
				// children the screen moves on at once. Either way the assignment re-enters this
				// setter.
				rewardCollection.Reveal(RewardAppearTime, PerRewardDelay, RewardAudio, rewardCollection.transform, delegate()
				                        {
                                            CurrentScreen = DungeonCompletionUI.EScreen.FINISHED;
                                        }, 0, 0);

				if(rewardCollection.transform.childCount == 0)
				{
					CurrentScreen = EScreen.FINISHED;
				}
			}
            else if (currentScreen == EScreen.STARS)
            {
                // currentStars is the star mask held before the battle, and totalStars is the new
                // mask. On a loss totalStars falls back to the old mask, and with no DungeonFlow
                // it becomes 3.
                int currentStars = 0;
                int totalStars = 0;

                if (Singleton<DungeonCompletion>.Instance)
                {
                    currentStars = Singleton<DungeonCompletion>.Instance.startingStars;
                }

                if (Singleton<DungeonFlow>.Instance)
                {
                    totalStars = Singleton<DungeonFlow>.Instance.GetStarRating();

                    if(!Singleton<DungeonFlow>.Instance.Success)
                    {
                        totalStars = currentStars;
                    }
                }
                else
                {
                    // 3 sets bits 0 and 1, so with no DungeonFlow the first two stars show as
                    // earned.
                    totalStars = 3;
                }

                // Earned stars are staggered by 0.75 × 0.5 = 0.375 s: the first starts at 0.375 s,
                // the next at 0.75 s, and so on. Only earned stars advance time, and each
                // objective star follows its top star after animation_time.
                float animation_time = 0.5f;
                float top_star_punch_time = 0.30f;
                float objective_star_time = 0.20f;
                float stagger = animation_time * 0.75f;
                float time = stagger;

                for (int i = 0; i < 3; ++i)
                {
                    // Each difficulty uses its own three bits of the star mask: bits 0–2 for
                    // normal, 3–5 for ELITE and 6–8 for EPIC. For example, ELITE with totalStars
                    // 40 (bits 3 and 5) earns stars 0 and 2 but not 1.
                    int mask = 1 << (i);

                    if (Singleton<DungeonFlow>.Instance)
                    {
                        if(Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
                        {
                            mask = 1 << (i + 3);
                        }
                        else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
                        {
                            mask = 1 << (i + 6);
                        }
                    }

                    // Every top star starts unfilled. An earned star switches to the filled sprite
                    // in its completion callback, and only when starEarnedPrefab is set.
                    TopStars[i].sprite = unfilledStarSprite;

                    if ((mask & totalStars) != 0)
                    {
						TopStars[i].gameObject.SetActive(true);
                        ObjectiveStars[i].gameObject.SetActive(true);

						UIDesaturate desaturation = ObjectiveText[i].GetComponent<UIDesaturate>();

						if(desaturation)
						{
							desaturation.SetDesaturation(0);
						}

						{
							// A helper component is added when missing. The tweens below send
							// their SetAlpha and OnComplete messages to the star's own GameObject.
							iTweenHelper helper = TopStars[i].GetComponent<iTweenHelper>();

							if (helper == null)
							{
								helper = TopStars[i].gameObject.AddComponent<iTweenHelper>();
							}

							iTween.PunchScale(TopStars[i].gameObject, iTween.Hash("scale", UnityEngine.Vector3.one * 2.0f, "time", top_star_punch_time, "delay", time, "easetype", iTween.EaseType.easeInCubic));
							// From and to are both 1, so this tween changes nothing visible. It
							// acts as a timer whose completion message reaches the star object
							// after delay plus animation_time.
							iTween.ValueTo(TopStars[i].gameObject, iTween.Hash("from", 1f, "to", 1f, "time", animation_time, "delay", time, "onupdate", "SetAlpha", "oncomplete", "OnComplete", "oncompletetarget", TopStars[i].gameObject, "onupdatetarget", TopStars[i].gameObject, "easetype", iTween.EaseType.easeInCubic));
                            // Copied to a local so the closure keeps this star. The loop variable
                            // i is shared across iterations and would hold its final value by the
                            // time the callback runs.
                            Image star = TopStars[i];

							helper.onComplete = delegate()
							{
								if(starEarnedPrefab)
								{
									GameObject go = GameObject.Instantiate(starEarnedPrefab);
									go.transform.SetParent(star.gameObject.transform, false);
                                    star.sprite = filledStarSprite;
                                    iTween.PunchScale(star.gameObject, UnityEngine.Vector3.one * 1.2f, top_star_punch_time);
								}
							};
						}

						{
                            iTweenHelper helper = ObjectiveStars[i].GetComponent<iTweenHelper>();
                        
                            if (helper == null)
                            {
                                helper = ObjectiveStars[i].gameObject.AddComponent<iTweenHelper>();
                            }

                            // Objective stars start transparent, then scale in from zero while
                            // fading to full alpha once their top star's timer has run.
                            helper.SetAlpha(0);
                            iTween.ScaleFrom(ObjectiveStars[i].gameObject, iTween.Hash("scale", UnityEngine.Vector3.zero, "time", objective_star_time, "delay", time + animation_time, "easetype", iTween.EaseType.easeOutBack));
                            iTween.ValueTo(ObjectiveStars[i].gameObject, iTween.Hash("from", 0f, "to", 1f, "time", objective_star_time, "delay", time + animation_time, "onupdate", "SetAlpha", "onupdatetarget", ObjectiveStars[i].gameObject, "easetype", iTween.EaseType.easeInCubic));
                        }

						// The label is held fully desaturated until its delay passes, then tweened
						// back to colour together with its objective star.
						if(desaturation)
						{
							desaturation.SetDesaturation(1);
							iTween.ValueTo(desaturation.gameObject, iTween.Hash("from", 1f, "to", 0f, "time", objective_star_time, "delay", time + animation_time, "onupdate", "SetDesaturation", "onupdatetarget", desaturation.gameObject, "easetype", iTween.EaseType.linear));
						}
					
                        time += stagger;
                    }
                    else
                    {
                        ObjectiveStars[i].gameObject.SetActive(false);
						UIDesaturate desaturation = ObjectiveText[i].GetComponent<UIDesaturate>();

						if(desaturation)
						{
							desaturation.SetDesaturation(1);
						}

						// A missed star's label is hidden when the previous star was also missed;
						// the first label always stays. With normal difficulty and totalStars 1,
						// star 1 keeps its label because star 0 was earned, and star 2's label is
						// hidden.
						bool hideTextLabel = (i != 0) && ((mask>>1) & totalStars) == 0;
						if(hideTextLabel)
						{
							ObjectiveText[i].transform.parent.gameObject.SetActive(false);
						}
                    }
                }

                if (Singleton<DungeonFlow>.Instance)
                {
                    // maxHealth sums the combatants over every room, and the shown target is
                    // raised to the kill count when kills exceed it. For example, rooms of 3, 4
                    // and 5 combatants with 14 kills show 14 of 14.
                    int maxHealth = 0;

                    for (int i = 0; i < Singleton<DungeonFlow>.Instance.Dungeon.GetRoomCount(); ++i)
                    {
                        DungeonBase.Room r = Singleton<DungeonFlow>.Instance.Dungeon.GetRoom(i);

                        maxHealth += r.combatants.Count;
                    }

                    int currentHealth = Singleton<DungeonFlow>.Instance.PlayerTeam.GetTeamHealthPercent();
                    int maxHealthKills = maxHealth;

                    if (maxHealthKills < Singleton<DungeonCompletion>.Instance.kills)
                    {
                        maxHealthKills = Singleton<DungeonCompletion>.Instance.kills;
                    }

                    // The localised strings are format patterns, filled with kills and target, max
                    // turns and current turn, and required and current health percent.
                    ObjectiveText[0].text = string.Format("RS_COMPLETE_STAR".Localise(), Singleton<DungeonCompletion>.Instance.kills, maxHealthKills);
                    ObjectiveText[1].text = string.Format("RS_TURN_STAR".Localise(), Singleton<DungeonFlow>.Instance.Dungeon.GetMaxTurns(Singleton<DungeonFlow>.Instance.Difficulty), Singleton<DungeonFlow>.Instance.CurrentTurn);
                    ObjectiveText[2].text = string.Format("RS_HEALTH_STAR".Localise(), Singleton<DungeonFlow>.Instance.Dungeon.GetRequiredHealthPercent(Singleton<DungeonFlow>.Instance.Difficulty), currentHealth);
                }
            }
            else if (CurrentScreen == DungeonCompletionUI.EScreen.GUILD_WARS)
            {

                // Show 'Hero Level' Screen
                float initialDelay = 0.30f;
                // Builds the same hero strip as the default hero-level branch, with the same
                // animation timing.
                float staggerDelay = 0.30f;

                foreach (CombatTeamMember mem in Singleton<DungeonFlow>.Instance.PlayerTeam.Members)
                {
                    GameObject collection_go = GameObject.Instantiate(HeroPrefab);
                    HeroCollectionItem collection = collection_go.GetComponent<HeroCollectionItem>();
                    collection.Archetype = mem.Archetype;
                    collection_go.transform.SetParent(heroLayout.transform, false);

                    if (Singleton<DungeonCompletion>.Instance.StartingLevels.ContainsKey(mem.Archetype))
                    {
                        float next = mem.Archetype.Level + 1 + (float)mem.Archetype.Experience / (float)mem.Archetype.GetExperienceToNextLevel(mem.Archetype.Level);

                        collection.AnimateLevelUp(Singleton<DungeonCompletion>.Instance.StartingLevels[mem.Archetype], next, initialDelay, staggerDelay);
                    }
                }

                // Add score bonus card
                if (SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent != null)
                {

                    // The brag card is placed at bragCardPosition's local origin, and the returned
                    // object is not used further here.
                    GameObject card_go = InstantiateCard(SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.bragCard.gameObject, bragCardPosition, UnityEngine.Vector3.zero);

                }

                // Show battle score information
                int bragBonus = 0;

                // Both outcomes show the score breakdown. A loss also shows the upgrade buttons,
                // whose listeners are cleared first so each holds only one handler.
                if(Singleton<DungeonFlow>.Instance.Success)
                {
                    this.upgradeButtons.SetActive(false);
                    this.scoreBreakdown.SetActive(true);
                }
                else
                {
                    this.upgradeButtons.SetActive(true);
                    this.upgradeHeroButton.onClick.RemoveAllListeners();
                    this.upgradeHeroButton.onClick.AddListener(OnClickUpgradeTeam);
                    this.upgradeCardsButton.onClick.RemoveAllListeners();
                    this.upgradeCardsButton.onClick.AddListener(OnClickUpgradeCards);
                    this.scoreBreakdown.SetActive(true);
                }

                this.bragBonus.SetActive(true);
                // The local bragBonus, an integer sum, is separate from the this.bragBonus
                // GameObject. It adds the brag and card bonuses so the battle score below excludes
                // them: a total of 1200 with bonuses of 100 and 50 shows 1050.
                bragBonus += SingletonConfig<GuildWarController>.Instance.currentBattleBragScore;
                this.bragBonusScore.text = string.Format("+{0}", SingletonConfig<GuildWarController>.Instance.currentBattleBragScore);

                this.cardBonus.SetActive(true);
                bragBonus += SingletonConfig<GuildWarController>.Instance.currentBattleBragCardScore;
                this.cardBonusScore.text = string.Format("+{0}", SingletonConfig<GuildWarController>.Instance.currentBattleBragCardScore);

                this.totalBattleScore.text = SingletonConfig<GuildWarController>.Instance.currentBattlePlayerScore.ToString();

                // don't count brag bonus towards the battle score
                this.battleScore.text = (SingletonConfig<GuildWarController>.Instance.currentBattlePlayerScore - bragBonus).ToString();

                // Enumerable.First throws when no participant matches, so this needs an entry for
                // the player's guild in the cached guild war.
                int current_guild_score = SingletonConfig<GuildWarController>.Instance.CachedGuildWar.participants.First(x => x.guildId == SingletonConfig<GuildController>.Instance.PlayerGuild.id).score;
                this.totalGuildScore.text = current_guild_score.ToString();
                this.wellOfWarButton.onClick.RemoveAllListeners();
                UIDesaturate desat = this.wellOfWarButton.GetComponent<UIDesaturate>();
                desat.SetDesaturation(0);
                // The well-of-war button acts as this screen's continue button. From GUILD_WARS,
                // OnClickedOk goes to its closing branch.
                this.wellOfWarButton.onClick.AddListener(OnClickedOk);

                if (SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent != null)
                {
                    // The inner format fills the quick-sell pattern with the bonus percentage, and
                    // the outer one only passes that text through before it is wrapped in
                    // parentheses.
                    string percentText = string.Format("{0}", string.Format("GW_BRAG_CARD_QUICK_SELL".Localise(), SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.bragCardBonusPointsPercentage));
                    this.bragCardMultiplier.text = string.Format("({0})", percentText);
                }
            }
            else if(CurrentScreen == DungeonCompletionUI.EScreen.BRAG)
            // Show brag
            {
                GuildWarEvent eventConfig = SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent;
                if(eventConfig != null)
                {
                    // A copy of the event's brag is instantiated to read its battle log pattern,
                    // which is then filled with the player's name and the opponent's name.
                    BragBase eventBragInstance = GameObject.Instantiate<BragBase>(eventConfig.eventBrag);
                    if(eventBragInstance != null)
                    {
                        int maximumBragBattleKeysAwardable = eventConfig.maximumBragBattleKeysAwardable;

                        bragDetails.text = string.Format(eventBragInstance.BattleLogText, Singleton<Session>.Instance.Player.PlayerName, Singleton<DungeonFlow>.Instance.OpponentTeam.player.PlayerName);
                        // The key line appears only when this battle awarded a key. The tally
                        // shows the total keys awarded against the event maximum.
                        if(Singleton<BragManager>.Instance.WasAwardedBattleKey)
                        {
                            battleKeysContainer.SetActive(true);
                            battleKeysEarned.text = "GW_BRAG_BONUS_WAR_KEY".Localise();
                        }
                        else
                        {
                            battleKeysContainer.SetActive(false);
                        }
                        remainingKeys.text = string.Format("GW_BRAG_BONUS_WAR_KEY_TALLY".Localise(), Singleton<BragManager>.Instance.TotalBattleKeysAwarded, maximumBragBattleKeysAwardable);
                    }
                    
                }
            }

            // During automatic runs a win advances itself after 3 s. CancelInvoke keeps a single
            // pending call, so each screen change restarts the timer and the chain runs from STARS
            // through FINISHED and on into onDismiss.
            if(Singleton<DungeonFlow>.Instance.NumberOfRuns > 0 && Singleton<DungeonFlow>.Instance.Success )
            {
                CancelInvoke("OnClickedOk");
                Invoke("OnClickedOk", 3);
            }

            // Onboarding is told each time this check finds the finished screen.
            if (CurrentScreen == EScreen.FINISHED)
            {
                SingletonConfig<OnboardingManager>.Instance.SendEvent("ShowDungeonRewards");
            }
        }
	}

	/// <summary>
	/// Leaves the results screen by one of three routes. A lost gauntlet attempt is confirmed
	/// through ConfirmLose, and the switch to the front end happens in its callback. Pending
	/// automatic runs start the next run. Otherwise onboarding gets the first chance to handle the
	/// close.
	/// </summary>
	public void ReturnToFrontEnd()
	{
		if(Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet && SingletonConfig<Gauntlet>.Instance.CurrentAttempt != null && SingletonConfig<Gauntlet>.Instance.CurrentAttempt.state == Gauntlet.AttemptState.Lost)
		{
			SingletonConfig<Gauntlet>.Instance.ConfirmLose(SingletonConfig<Gauntlet>.Instance.CurrentAttempt.eventId, delegate()
			                               {
				                                   SingletonConfig<OnboardingManager>.Instance.SendEvent("FrontEnd");
												   Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine> ().SendEvent ("Deactivate");
												   Singleton<DungeonFlow>.Instance.GoToMainMenu = false;
			});
			// Returns before the final GoToMainMenu reset, because the ConfirmLose callback clears
			// that flag itself.
			return;
		}		
		else if(Singleton<DungeonFlow>.Instance.NumberOfRuns > 0)
		{
			PlayAgain();
		}
		else
		{
			// A false result from SendEvent means the close was not handled by onboarding, so only
			// then does the screen switch to the front end and deactivate itself.
			if (SingletonConfig<OnboardingManager>.Instance.SendEvent("ResultsScreenClose") == false)
			{
				SingletonConfig<OnboardingManager>.Instance.SendEvent("FrontEnd");
				Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine> ().SendEvent ("Deactivate");
				
				if(Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet)
				{
					// Proceed to next dungeon
					if (Singleton<DungeonFlow>.Instance.Success == false)
					{
						SingletonConfig<Gauntlet>.Instance.NextDungeon();
					}
					
					// Reset gauntlet
					if(SingletonConfig<Gauntlet>.Instance.CurrentAttempt != null && SingletonConfig<Gauntlet>.Instance.CurrentAttempt.state == Gauntlet.AttemptState.Won)
					{
						SingletonConfig<Gauntlet>.Instance.ResetAttempt(null, true);
					}
				}
			}
		}

		Singleton<DungeonFlow>.Instance.GoToMainMenu = false;
    }

	/// <summary>
	/// Takes the same front-end exit as ReturnToFrontEnd's default route, but sets GoToMainMenu to
	/// true rather than false.
	/// </summary>
	public void GoToMainMenu()
    {
        SingletonConfig<OnboardingManager>.Instance.SendEvent("FrontEnd");
        Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
        Singleton<DungeonFlow>.Instance.GoToMainMenu = true;
    }

    /// <summary>
    /// Refreshes stamina through PullStamina and decides in its callback. With enough stamina, it
    /// restarts dungeon 0 through the DungeonCompletion state machine and sends analytics and
    /// onboarding events; with too little, it opens the stamina offer. The cost is the sequence
    /// cost for the difficulty unless the dungeon overrides it, the same rule Update uses for its
    /// label.
    /// </summary>
    public void PlayAgain()
    {
        Singleton<Session>.Instance.Player.PullStamina(delegate()
        {
            int staminaCost = Singleton<DungeonFlow>.Instance.DungeonSequence.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);

            if (Singleton<DungeonFlow>.Instance.Dungeon.overrideStaminaCost)
            {
                staminaCost = Singleton<DungeonFlow>.Instance.Dungeon.staminaCost;
            }

            if (Singleton<Session>.Instance.Player.Stamina >= staminaCost)
            {
                Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("Restart");
                // Auto-play is read before ResetQueue runs, then passed to the campaign-start
                // analytics.
                bool auto_play = Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0;
                Singleton<DungeonFlow>.Instance.PlayerTeam.ResetQueue();
                Analytics.OnCampaignStart(Singleton<DungeonFlow>.Instance.DungeonSequence, Singleton<DungeonFlow>.Instance.Dungeon as Dungeon, auto_play, false);
                Singleton<DungeonFlow>.Instance.StartDungeon(0);
                SingletonConfig<OnboardingManager>.Instance.SendEvent("StartDungeonCrawl");
            }
            else
            {
                SingletonConfig<Globals>.Instance.OpenStaminaOffer(true);
            }
        });
    }

    private void ResetDungeon()
    {
    }

    /// <summary>
    /// Runs every frame: re-applies visibility, then refreshes the stamina readout, the replay
    /// cost, dynamic messages, the more-loot timer and the reward strip fade.
    /// </summary>
    void Update()
    {
		activation.Update();

        // The max stamina is shown in green when it exceeds the base maximum, for example a base
        // of 45 with a max of 50.
        if (Singleton<Session>.Instance.Player.BaseMaxStamina >= Singleton<Session>.Instance.Player.MaxStamina)
        {
            StaminaValue.text = string.Format("{0}/{1}", Singleton<Session>.Instance.Player.Stamina, Singleton<Session>.Instance.Player.MaxStamina);
        }
        else
        {
            StaminaValue.text = string.Format("{0}/<color=#00ff00>{1}</color>", Singleton<Session>.Instance.Player.Stamina, Singleton<Session>.Instance.Player.MaxStamina);
        }

        if (CanPlayAgain())
        {
            // The cost shown on the Play Again button, coloured red when current stamina falls
            // short of it.
            int staminaCost = Singleton<DungeonFlow>.Instance.DungeonSequence.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);

            if (Singleton<DungeonFlow>.Instance.Dungeon.overrideStaminaCost)
            {
                staminaCost = Singleton<DungeonFlow>.Instance.Dungeon.staminaCost;
            }

            if (Singleton<Session>.Instance.Player.Stamina >= staminaCost)
            {
                PlayAgainKeys.text = staminaCost.ToString();
            }
            else
            {
                PlayAgainKeys.text = string.Format("<color=#ff0000>{0}</color>", staminaCost.ToString());
            }
        }

        // Each dynamic message is re-evaluated every frame. The dictionary is only read here, so
        // its keys are not changed during the loop.
        foreach (TextMeshProUGUI itx in dyanmicText.Keys)
        {
            itx.text = dyanmicText[itx]();
        }

        // The advert's remaining seconds become a TimeSpan for the localised pattern; for example,
        // 3725 seconds prints as 01:02:05 in TimeSpan's default format.
        TimeSpan span = new TimeSpan( 0, 0, SingletonConfig<Shop>.Instance.GetComponent<Advertising>().GetSecondsLeft(Advertising.Action.EnableCampaignPremiumRewards));
        
        moreLootUntil.text = string.Format("DC_MORE_LOOT_UNTIL".Localise(), span);

		// Moves the alpha toward 1 or 0 at 3 units per second, so a full fade takes about a third
		// of a second.
		float targetAlpha = rewardCollection.isReadyToDisplay ? 1.0f : 0.0f;
		rewardLayoutCanvasGroup.alpha = Mathf.MoveTowards(rewardLayoutCanvasGroup.alpha, targetAlpha, Time.deltaTime * 3.0f);
    }

	/// <summary>
	/// Inspector helper. If rewards are present it only clears them. Otherwise it registers sample
	/// rewards from components under this object: 100 gold, each crafting material four times, and
	/// each feeder card and real card twice. It then shows them for the "monster" and "dungeon"
	/// givers and restarts at STARS.
	/// </summary>
	[Inspect]
	public void Test()
	{
		if(rewardCollection.transform.childCount > 0)
		{
			rewardCollection.Clear();
			return;
		}
	
		Singleton<ReceivedRewardsManager>.Instance.AddReward("dungeon", Reward.RewardType.Gold, 100);

		CraftingMaterial[] mats = GetComponentsInChildren<CraftingMaterial>();

		for(int i=0; i< mats.Length; ++i)
		{
			Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward("monster", mats[i]);
			Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward("monster", mats[i]);
			Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward("monster", mats[i]);
			Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward("monster", mats[i]);
		}

		FeederCard[] cards = GetComponentsInChildren<FeederCard>();

		foreach(FeederCard card in cards)
		{
			Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward("monster", card);
			Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward("monster", card);
		}


		Card[] real_cards = GetComponentsInChildren<Card>();
		
		foreach(Card card in real_cards)
		{
			Singleton<ReceivedRewardsManager>.Instance.AddCardReward("monster", card);
			Singleton<ReceivedRewardsManager>.Instance.AddCardReward("monster", card);
		}
		
		Show (new List<string>() { "monster", "dungeon"});
        CurrentScreen = EScreen.STARS;
        activation.Update();
    }

	/// <summary>
	/// Main entry point. It clears the heroes, messages and rewards, picks the first screen from
	/// the game mode and outcome, then fills the content. Plain or dynamic messages replace the
	/// reward strip, a gauntlet shows its pending rewards, and any other mode shows the rewards
	/// recorded for the givers.
	/// </summary>
	public void Show(List<string> givers, List<string> messages = null, List<Func<string> > dynamic_messages = null)
	{
		messagesObject.SetActive (false);

		if (Singleton<Settings>.Instance)
		{
			Singleton<Settings>.Instance.SetGemDisplayVisibility(false);
		}

		// Unity defers Destroy to the end of the frame, so the old children still count toward
		// childCount until then.
		foreach(Transform child in heroLayout.transform)
		{
			Destroy(child.gameObject);
		}

		foreach(Transform child in textList)
		{
			Destroy(child.gameObject);
		}
		dyanmicText.Clear();

		rewardLayoutTitleBackground.sprite = rewardLayoutTitleGained;
		rewardLayoutTitleText.text = "REWARDS".Localise("REWARDS");

		rewardCollection.Clear();
		// The hero strip's background image is enabled only for gauntlet results.
		heroLayoutBackgroundImage.enabled = (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet);

        if (Singleton<DungeonFlow>.Instance)
        {
            switch (Singleton<DungeonFlow>.Instance.GameMode)
            {
                case DungeonFlow.EGameMode.Campaign:
                case DungeonFlow.EGameMode.Challenge:
                    {
                        if(Singleton<DungeonFlow>.Instance.Success)
                        {
                            CurrentScreen = EScreen.STARS;
                        }
                        else
                        {
                            CurrentScreen = EScreen.HERO_LEVEL;
                        }
                    }
                    break;
                case DungeonFlow.EGameMode.GuildWarBattle:
                    {
                        if(Singleton<DungeonFlow>.Instance.Success && Singleton<BragManager>.Instance.IsBragCompleted(SingletonConfig<GuildWarController>.Instance.EventBragId)) //only show the brag screen if the player actually won
                            CurrentScreen = EScreen.BRAG;
                        else
                            CurrentScreen = EScreen.GUILD_WARS;
                    }
                    break;
				case DungeonFlow.EGameMode.Gauntlet:
					{
						CurrentScreen = EScreen.HERO_LEVEL;
						// The revive button's text shows the gem cost of the current floor.
						ReviveGemsText.text = SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.gemCost.ToString ();
					}
					break;
				default:
				{
					CurrentScreen = EScreen.HERO_LEVEL;
						break;
				}
            }
        }

		activation.Update ();
		
		pitResults.SetActive(false);

		// Any plain or dynamic message switches to the message list and hides the reward strip.
		if ((messages != null && messages.Count > 0 ) || (dynamic_messages != null && dynamic_messages.Count > 0))
		{
			messagesObject.SetActive(true);
			rewardLayout.SetActive(false);

			if(messages != null)
				{
				foreach(string message in messages)
				{
					GameObject text = GameObject.Instantiate(textPrefab);
					text.GetComponent<TextMeshProUGUI>().text = message;
					text.transform.SetParent(textList, false);
				}
			}

			if (dynamic_messages!= null)
			{
				foreach (Func<string> message in dynamic_messages)
			    {
                    GameObject text = GameObject.Instantiate(textPrefab);
                    text.GetComponent<TextMeshProUGUI>().text = message();
                    text.transform.SetParent(textList, false);

                    // Dynamic messages are stored so Update can reevaluate them every frame. The
                    // dictionary is cleared at the start of each Show.
                    dyanmicText[text.GetComponent<TextMeshProUGUI>()] = message;
                }
			}
		}
		else if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet)
		{
			// Find the gauntlet rewards
			PendingRewardsManager.PendingRewardGroup oldPendingRewards = Singleton<PendingRewardsManager>.Instance.GetOldPendingRewards ();
			// Rewards that were already pending and rewards just added are both read from their
			// "gauntlet" entry, and a missing entry becomes an empty list.
			PendingRewardsManager.PendingRewardGroup newPendingRewards = Singleton<PendingRewardsManager>.Instance.GetNewlyAddedPendingRewards ();
			List<RewardItem> oldGauntletRewards = oldPendingRewards.rewardItems.ContainsKey ("gauntlet") ? oldPendingRewards.rewardItems ["gauntlet"] : new List<RewardItem> ();
			List<RewardItem> newGauntletRewards = newPendingRewards.rewardItems.ContainsKey ("gauntlet") ? newPendingRewards.rewardItems ["gauntlet"] : new List<RewardItem> ();

			// The flag is raised only around the two Initialise calls and cleared straight after
			// them, so other reward displays do not see it.
			GauntletUI.DO_SHOW_AMBIGUOUS_REWARDS = SingletonConfig<Gauntlet>.Instance.IsMultiElementGauntletAttempt;
			{
				// Show old rewards
				if (Gauntlet.DO_DEBUG) { Debug.Log (Gauntlet.LOG_PREFIX + "Found [" + oldGauntletRewards.Count + "] old rewards to display."); }
				rewardCollection.Initialise (oldGauntletRewards, show_values: false);

				// Show new rewards
				if (Gauntlet.DO_DEBUG) { Debug.Log (Gauntlet.LOG_PREFIX + "Found [" + newGauntletRewards.Count + "] new rewards to display."); }
				rewardCollection.Initialise (newGauntletRewards, show_values: false);
			}
			GauntletUI.DO_SHOW_AMBIGUOUS_REWARDS = false;

			// Show them on the layout
			rewardCollection.Layout (true);

			// A win reveals the rewards, passing the old-reward count to Reveal, and titles them
			// as gathered. A loss desaturates them, titles them as lost and shows the gem display.
			if (Singleton<DungeonFlow>.Instance.Success)
			{
				rewardCollection.Reveal (RewardAppearTime, PerRewardDelay, RewardAudio, rewardCollection.transform, null, 0, oldGauntletRewards.Count);
				rewardLayoutTitleText.text = "GAUNTLET_REWARDS_GAINED".Localise();
				rewardLayoutTitleBackground.sprite = rewardLayoutTitleGathered;
			}
			else
			{
				if (Singleton<Settings>.Instance)
				{
					Singleton<Settings>.Instance.SetGemDisplayVisibility(true);
				}
				
				rewardCollection.Desaturate(true);
				rewardLayoutTitleText.text = "GAUNTLET_REWARDS_LOST".Localise();
				rewardLayoutTitleBackground.sprite = rewardLayoutTitleLost;
			}

			
			// Starts hidden; Update fades it in once the collection reports ready.
			rewardLayoutCanvasGroup.alpha = 0.0f;

			// The room display gets the floor's room count, and roomIdx - 1 for both of its index
			// arguments.
			gauntletRoomDisplay.DisplayGauntletFloor (SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.rooms.Count, SingletonConfig<Gauntlet>.Instance.CurrentAttempt.roomIdx - 1, SingletonConfig<Gauntlet>.Instance.CurrentAttempt.roomIdx - 1);

		}
		else
		{
			// Each reward kind is collected for the given givers and passed in one Initialise
			// call; the null arguments are kinds not used here.
			Dictionary<Reward.RewardType, int> rewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(givers);
			Dictionary<CraftingMaterial, int> cMats = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(givers);
			Dictionary<FeederCard, int> feederCards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(givers);
			Dictionary<Card, int> cards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards (givers);
            Dictionary<Wildcard, int> wildCards = Singleton<ReceivedRewardsManager>.Instance.GetWildcardRewards(givers);
			rewardCollection.Initialise(rewards, null, feederCards, wildCards, null, cMats, cards);
			rewardCollection.Layout(false);
		}		
	}

    /// <summary>
    /// Fills the pit results panel. It sets the bonus points, builds a leaderboard with the player
    /// moved to or inserted at the first row holding the player's rank, pads short lists, and sets
    /// the rank change arrow. It also hides the level group of every hero item under this object.
    /// </summary>
    public void SetPitInfo(int base_score, int win_streak_bonus, PitUI.LeaderboardEntries leaderboard_entries, int prev_rank)
    {

        basePointsEarned.text = string.Format("+{0}", base_score);
        winStreakPointsEarned.text = string.Format("+{0}", win_streak_bonus);

        // leaderboard_start_idx is the first entry whose rank equals rootPlayerRank, and
        // player_index is the player's own entry; each stays -1 when not found.
        int leaderboard_start_idx = -1;
        int player_index = -1;
        for (int i = 0; i < leaderboard_entries.players.Count; ++i)
        {
            if (leaderboard_start_idx == -1 && leaderboard_entries.players[i].rank == leaderboard_entries.rootPlayerRank)
            {
                leaderboard_start_idx = i;
            }
            if (Singleton<Session>.Instance.PlayerId == leaderboard_entries.players[i].id) {
                player_index = i;
            }
        }

        if (leaderboard_start_idx != -1)
        {
            // Moves the player's entry to the start index. For example, with ranks [3, 4, 5, 6,
            // 7], root rank 5 and the player's entry last, it is removed from index 4 and inserted
            // at index 2, ahead of the other rank-5 row.
            if (player_index != -1)
            {
                PitUI.LeaderBoardEntry player_entry = leaderboard_entries.players[player_index];
                leaderboard_entries.players.RemoveAt(player_index);
                leaderboard_entries.players.Insert(leaderboard_start_idx, player_entry);
            }
            else
            {
                // player entry not found! add it in
                PitUI.LeaderBoardEntry player_entry = new PitUI.LeaderBoardEntry();
                player_entry.score = leaderboard_entries.rootPlayerScore;
                player_entry.rank = leaderboard_entries.rootPlayerRank;
                player_entry.fameLevel = Singleton<Session>.Instance.Player.FameLevel;
                player_entry.name = Singleton<Session>.Instance.Player.PlayerName;
                player_entry.id = Singleton<Session>.Instance.PlayerId;
                leaderboard_entries.players.Insert(leaderboard_start_idx, player_entry);
            }
            
            
        }
        bool hit_player = false;
        int higher_filler_count = 0;
        int lower_filler_count = 0;
        foreach (PitUI.LeaderBoardEntry entry in leaderboard_entries.players)
        {
            GameObject go = GameObject.Instantiate<GameObject>(leaderboardEntryPrefab);
            go.transform.SetParent(leaderboardContainer, false);
            ArenaLeaderboardEntryUI entryUI = go.GetComponent<ArenaLeaderboardEntryUI>();
            // Ranks are shown one-based, so a stored 0 reads 1.
            entryUI.playerRank.text = string.Format("{0}", entry.rank + 1);
            entryUI.playerName.text = entry.name;
            entryUI.score.text = entry.score.ToString();
            entryUI.SetCurrentPlayer(entry.id == Singleton<Session>.Instance.PlayerId, false);
            // The arrow shows only on the player's row, and only when the rank changed. It points
            // up when there was no previous rank (-1) or the previous rank number was higher, as
            // from 12 to 9.
            entryUI.rankChangeIcon.gameObject.SetActive(prev_rank != leaderboard_entries.rootPlayerRank && entry.id == Singleton<Session>.Instance.PlayerId);
            entryUI.rankChangeIcon.sprite = (prev_rank == -1 || prev_rank > leaderboard_entries.rootPlayerRank) ? rankChangeIconUp : rankChangeIconDown;

            // Counts the rows above and below the player's row for the padding set below.
            if (entry.id == Singleton<Session>.Instance.PlayerId)
            {
                hit_player = true;
            }
            else if (hit_player == false)
            {
                ++higher_filler_count;
            }
            else
            {
                ++lower_filler_count;
            }
        }

        RectTransform leader_rt = leaderboardEntryPrefab.transform as RectTransform;
        LayoutGroup leader_lg = leaderboardContainer.GetComponent<LayoutGroup>();
        if(leader_lg != null)
        {
            // Up to two rows of space are reserved on each side. With one row above and a prefab
            // height of 60, the top padding is (2 - 1) × 60 = 60. Padding is left unchanged on a
            // side with two or more rows.
            if(higher_filler_count < 2)
            {
                leader_lg.padding.top = (int)((2 - higher_filler_count) * leader_rt.rect.height);
            }
            if (lower_filler_count < 2)
            {
                leader_lg.padding.bottom = (int)((2 - lower_filler_count) * leader_rt.rect.height);
            }
        }

        // Rank info hides only when the pit's player event exists and has no ranked rewards; a
        // missing Pit or event leaves it shown.
        if(SingletonConfig<Pit>.Instance != null && SingletonConfig<Pit>.Instance.PlayerEvent != null && SingletonConfig<Pit>.Instance.PlayerEvent.RankedRewards == null)
        {
            rankInfo.SetActive(false);
        }
        else
        {
            rankInfo.SetActive(true);
        }

        pitResults.SetActive(true);

        // Only active hero items are found, since GetComponentsInChildren skips inactive objects
        // by default.
        HeroCollectionItem[] collection_items = GetComponentsInChildren<HeroCollectionItem>();
        foreach(HeroCollectionItem item in collection_items)
        {
            item.levelGroup.SetActive(false);
        }
    }
}
