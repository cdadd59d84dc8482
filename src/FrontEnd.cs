/*
 * Drives the world-map front end. It ties side buttons, badges and panels to conditions that are
 * checked every frame, sends map-location taps to the matching screens, and handles social
 * sign-in. Start first registers the activation and state entries and the button listeners. It
 * then reads the return state left in DungeonFlow (game mode, stored sequence, pending upgrade
 * flags) to decide how the WorldMap is entered and which follow-up screens open, and finally has
 * several managers pull data. Update ticks both controllers, starts a pending social
 * authentication once ReadyToAuthenticate is true, and refreshes timer texts.
 */
using Onboarding;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Singleton for the map scene. Persistent returns false. ShouldShowTeamOrderWindow reads the
/// window through Singleton&lt;FrontEnd&gt;.Instance rather than through this.
/// </summary>
public class FrontEnd : Singleton<FrontEnd>
{
	/// <summary>
	/// OnLocationTapped casts a plain int to this enum, so these explicit values are what callers
	/// pass. Changing a number changes which location that int opens.
	/// </summary>
	public enum MapLocation
	{
		Campaign			= 0,
		Apothecary			= 1,
		DoomTower			= 2,
		Gauntlet			= 3,
		Tavern				= 4,
		KingsArena			= 5,
		Guild				= 6,
		Bounty              = 7,
        HeroHire            = 8,
		HeroCards			= 9,
		LEFT_BOOK			= 10,
		Pets				= 11,
	}

	/// <summary>
	/// State machine for the dungeon panel. Its states "Inactive" and "ShowLocation" gate the side
	/// buttons, and it receives "Activate" from Start and "Deactivate" from StartDungeonCrawl.
	/// </summary>
	public StateMachine			dungeons;
	public DungeonsUI			dungeonsUI;

	public GameObject			missionsSideButton;
	public GameObject			missionsBadge;
	public GameObject			mailBoxSideButton;

	public GameObject			inventorySideButton;

	public GameObject			heroesSideButton;
	public GameObject			heroSideButtonAlert;

	[SerializeField]
	private GameObject			sideBar;
	[SerializeField]
	private Button				heroesButton;
	[SerializeField]
	private GameObject			heroesButtonAlert;

	public Canvas				FrontEndCanvas;
	public Canvas				BGCanvas;
	public Canvas				OverlayCanvas;

	public GameObject			header;

	public GameObject			specialOfferSideButton;
	public TextMeshProUGUI		specialOfferTimeLeft;
	public Image				specialOfferSideButtonImage;

	public GameObject			calendarLoginSideButton;

	public GameObject			guildWarsSideButton;
	public TextMeshProUGUI		guildWarsButtonTitle;

	public GameObject			dailyQuestsSideButton;
	public TextMeshProUGUI		dailyQuestsTimer;
	public TextMeshProUGUI		dailyQuestsCompleted;
	public GameObject           dailyQuestsCompletedContainer;
	public GameObject			dailyQuestsAlert;

	public GameObject			gameModeWindows;
	public GameObject			worldHUD;

	public TeamOrderWindow		teamOrderWindow;

	public ScreenTransition 	screenTransition;

	public bool					HideDeckManagement { get; set; }
	public bool					HideHeroManagement { get; set; }

	public Sprite				lockedDungeonIcon;

	public GameObject			activeRewardsReceivedUI { get; set; }

	public Transform			ShopUILayer;

	public Transform			OnboardingUILayer;

	public GameObject			SideButtonHighlightPrefab;

	public OnboardingStep		authenticationPrerequisiteStep;

	public GameObject			SideBar { get { return sideBar; } }
	public	Button				HeroesButton { get { return heroesButton; } }

	/// <summary>
	/// Holds object/condition pairs registered in Start and is ticked from Update every frame.
	/// </summary>
	private	ActivationController activation = new ActivationController();
	/// <summary>
	/// Holds condition/enable/disable triples registered in Start and is ticked from Update right
	/// after the activation controller.
	/// </summary>
	private	StateController		stateController = new StateController();

	private	Archetype.Class		archetypeClass;

	protected override bool		Persistent { get { return false; } }

    public bool ReadyToAuthenticate { get; set; }

	private  DungeonSequence    dungeonSequence;
	public	DungeonSequence		campaignLocation;
	public	DungeonSequence		onboardingLocation;
	public  DungeonSequence     DungeonSequence
	{
		get { return dungeonSequence; }
		set { dungeonSequence = value; }
	}

	/// <summary>
	/// Counterpart to the "Activate" event that Start sends when returning from a campaign run.
	/// </summary>
	public void					StartDungeonCrawl()
	{
		dungeons.SendEvent( "Deactivate" );
	}

	protected override void		Awake()
	{
		base.Awake();

        // Stays false until other code sets it. Update will not start a pending authentication
        // before then, even if the session asks for one.
        ReadyToAuthenticate = false;
    }

	/// <summary>
	/// Static, so it outlives this scene-bound instance, and the platform player id is set at most
	/// once per run of the app.
	/// </summary>
	private static bool			KongIdAdded = false;

	private void Start()
	{
		// Sent before any registration, so onboarding steps hear "Map" before the later
		// "MapFromLoad" event at the end of the entry sequence.
		SingletonConfig<OnboardingManager>.Instance.SendEventToAll("Map");
		// The two hero alerts share a condition but check different buttons, the side button and
		// the separate heroes button, so either one can be disabled on its own.
		activation.Add(heroSideButtonAlert,					() => ShouldShowHeroUpgradeAlert() && CanShowSideButtons() && !heroesSideButton.IsButtonDisabled());
		activation.Add(heroesButtonAlert,					() => ShouldShowHeroUpgradeAlert() && CanShowSideButtons() && !heroesButton.gameObject.IsButtonDisabled());
		activation.Add(worldHUD.gameObject,					() => Singleton<WorldMap>.Instance != null && Singleton<WorldMap>.Instance.WorldCameraActive());
		activation.Add(missionsBadge,						() => !missionsSideButton.IsButtonDisabled() && SingletonConfig<QuestManager>.Instance.HasRegularRewardToCollect() && SingletonConfig<OnboardingManager>.Instance.HasCompleted("CanShowQuestScreen"));
		activation.Add(dailyQuestsTimer.gameObject,			() => SingletonConfig<DailyQuests>.Instance.IsActive() && !dailyQuestsSideButton.IsButtonDisabled());
		activation.Add(dailyQuestsCompletedContainer,		() => SingletonConfig<DailyQuests>.Instance.IsActive() && !dailyQuestsSideButton.IsButtonDisabled());
		activation.Add(dailyQuestsAlert, () => SingletonConfig<DailyQuests>.Instance != null && SingletonConfig<DailyQuests>.Instance.IsActive() && (SingletonConfig<DailyQuests>.Instance.ThereAreNewQuests() || SingletonConfig<DailyQuests>.Instance.ThereAreRewardsToCollect()) && !dailyQuestsSideButton.IsButtonDisabled());
		// The guild UI checks test the singleton for existence before calling IsActive, so the
		// header stays visible when those UIs are not loaded.
		activation.Add(header,								() => !CardOpeningUI.IsActive() && Singleton<LetterBox>.Instance.IsFullyOff() && !(Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.IsActive()) && !(Singleton<GuildWarUI>.Instance && Singleton<GuildWarUI>.Instance.IsActive()));
		activation.Add(teamOrderWindow.gameObject,			() => ShouldShowTeamOrderWindow());
		activation.Add(gameModeWindows,						() => !Singleton<HeroManagementUI>.Instance.IsOpen());

		calendarLoginSideButton.GetComponent<Button>().onClick.AddListener(	() => 
		{
			SingletonConfig<DailyLogin>.Instance.ForceShowLoginCalendar();
		});

		// Each entry pairs a condition with an enabling action and a disabling action. This
		// condition is the constant false, so the mail box button is only ever driven through its
		// disabling action.
		stateController.Add(	() => false,
								() => { mailBoxSideButton.DoEnableButton(); },
								() => { mailBoxSideButton.DoDisableButton(); } );

		// Its condition reads the button's own disabled state, so whatever last disabled the
		// button feeds back into the check on the next tick.
		stateController.Add(	() => SingletonConfig<DailyQuests>.Instance.IsActive() && !dailyQuestsSideButton.IsButtonDisabled(),
								() => { dailyQuestsSideButton.DoEnableButton(); },
								() => { dailyQuestsSideButton.DoDisableButton(); } );

		// Unlike the other entries, the first action here hides the side bar. It pairs hiding with
		// a card opening, a letter box that is not fully off, or an open hero management screen.
		stateController.Add(	() => CardOpeningUI.IsActive() || !Singleton<LetterBox>.Instance.IsFullyOff() || Singleton<HeroManagementUI>.Instance.IsOpen(),
								() => { sideBar.SetActive(false); },
								() => { sideBar.SetActive(true); });

		stateController.Add(	() => CardOpeningUI.IsActive() || !Singleton<LetterBox>.Instance.IsFullyOff() || Singleton<HeroManagementUI>.Instance.IsOpen(),
								() => { heroesButton.gameObject.SetActive( false ); },
								() => { heroesButton.gameObject.SetActive( true ); });

		stateController.Add(	() => CanShowSideButtons() && !heroesButton.gameObject.IsButtonDisabled(),
								() => { heroesButton.gameObject.DoEnableButton(true); },
								() => { heroesButton.gameObject.DoDisableButton(true); } );

		// Disabling the side bar first calls SideBar.Hide, so an expanded bar is collapsed before
		// it is marked disabled.
		stateController.Add(	() => CanShowSideButtons() && !sideBar.IsButtonDisabled(),
								() => { sideBar.DoEnableButton(true); },
								() => { sideBar.GetComponent<SideBar>().Hide(); sideBar.DoDisableButton(true); } );

		stateController.Add(	() => CanShowSideButtons() && !inventorySideButton.IsButtonDisabled(),
								() => { inventorySideButton.DoEnableButton(); },
								() => { inventorySideButton.DoDisableButton(); } );

		stateController.Add(	() => CanShowSideButtons() && !missionsSideButton.IsButtonDisabled(),
								() => { missionsSideButton.DoEnableButton(); },
								() => { missionsSideButton.DoDisableButton(); } );

		stateController.Add(	() => CanShowSideButtons() && !heroesSideButton.IsButtonDisabled(),
								() => { heroesSideButton.DoEnableButton(); },
								() => { heroesSideButton.DoDisableButton(); } );

		stateController.Add(	() => false,
								() => { calendarLoginSideButton.DoEnableButton(); },
								() => { calendarLoginSideButton.DoDisableButton(); } );

		// GetComponentsInChildren with true also finds inactive children. Only the first Button
		// found gets the battle-log listener, and no listener is added when there is none.
		Button[] guildReportsViewerButton = guildWarsSideButton.GetComponentsInChildren<Button>(true);
		if (guildReportsViewerButton.Length > 0)
		{
			guildReportsViewerButton[0].onClick.AddListener(() =>
			{
				SingletonConfig<GuildWarController>.Instance.ShowBattlelog();
			});
		}

		dailyQuestsSideButton.GetComponent<Button>().onClick.AddListener(	() => 
		{
			SingletonConfig<DailyQuests>.Instance.ShowUI();
		});

		// Everything registered above is set up in all cases. While the ElementalFirstDungeon
		// onboarding step exists, the map-entry logic, data pulls and stats below are skipped.
		if (SingletonConfig<OnboardingManager>.Instance.GetStep<ElementalFirstDungeon>() != null)
		{
			return;
		}

        if (Singleton<QuestUI>.Instance && Singleton<QuestUI>.Instance.ShouldForceCollection())
		{
			Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
		}

		// Challenges only does work once unlocked. It rebuilds the active challenge's building
		// before pulling fresh data.
		if (SingletonConfig<Challenges>.Instance != null  &&  SingletonConfig<Challenges>.Instance.IsUnlocked())
		{
			if (SingletonConfig<Challenges>.Instance.ActiveChallenge != null)
			{
				SingletonConfig<Challenges>.Instance.ActiveChallenge.InstantiateBuilding();
			}

			SingletonConfig<Challenges>.Instance.Pull(null);
		}

        if (Singleton<WorldMap>.Instance)
            Singleton<WorldMap>.Instance.CreateMapUI();

		// Campaign with GoToMainMenu enters the map with no mode. Those DungeonFlow fields are not
		// reset on this path.
		if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Campaign
		&& Singleton<DungeonFlow>.Instance.GoToMainMenu)
		{
			Singleton<WorldMap>.Instance.OnEnterMap(DungeonFlow.EGameMode.Invalid, null);
		}
		else
		{
			// An onboarding step implementing IDisableMapItems, or a pending card or team upgrade,
			// makes the map enter in Invalid mode with no sequence.
			IDisableMapItems disableMapItems = SingletonConfig<OnboardingManager>.Instance.GetStep(typeof(IDisableMapItems)) as IDisableMapItems;

			if (disableMapItems == null  &&  !Singleton<DungeonFlow>.Instance.OpenCardUpgrade  && !Singleton<DungeonFlow>.Instance.OpenTeamUpgrade)
            {
				if (Singleton<DungeonFlow>.Instance
				&& (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Campaign
				||  Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Invalid))
				{
					// Campaign or Invalid resumes with the stored sequence. Campaign also
					// reactivates the dungeons state machine.
					Singleton<WorldMap>.Instance.OnEnterMap(Singleton<DungeonFlow>.Instance.GameMode, Singleton<DungeonFlow>.Instance.DungeonSequence);
					// Only Campaign reactivates the dungeons machine. Invalid just hands the
					// stored sequence to OnEnterMap.
					if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Campaign)
					{
						dungeons.SendEvent("Activate");
					}
					// These resets consume the return state, so a later Start does not resume the
					// same sequence again.
					Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
					Singleton<DungeonFlow>.Instance.DungeonSequence = null;
					Singleton<DungeonFlow>.Instance.GoToMainMenu = false;
				}
				else
				{
					// Other modes such as Arena or Gauntlet enter without a sequence and keep
					// their GameMode. The Arena, Gauntlet and guild blocks below still read that
					// mode.
					Singleton<WorldMap>.Instance.OnEnterMap(Singleton<DungeonFlow>.Instance.GameMode, null);
				}
            
			}
            else
            {
				Singleton<WorldMap>.Instance.OnEnterMap(DungeonFlow.EGameMode.Invalid, null);
            }
		}

		// Card upgrade wins when both flags are set. Both flags are cleared afterwards, so the
		// screen opens only once per return.
		if (Singleton<DungeonFlow>.Instance.OpenCardUpgrade)
		{
			Singleton<HeroManagementUI>.Instance.Open(HeroManagementUI.EMode.CardManagement, null);
		}
		else if (Singleton<DungeonFlow>.Instance.OpenTeamUpgrade)
		{
			Singleton<HeroManagementUI>.Instance.Open();
		}
		Singleton<DungeonFlow>.Instance.OpenCardUpgrade = false;
		Singleton<DungeonFlow>.Instance.OpenTeamUpgrade = false;

		Singleton<Session>.Instance.Player.PullStamina();

		// set level
		KongregateAPI.GetAPI().Stats.Submit("FameLevel", Singleton<Session>.Instance.Player.FameLevel + 1);
		KongregateAPI.GetAPI().Stats.Submit("Chapter", SingletonConfig<QuestManager>.Instance.CurrentChapterNumber);

		//Set to null so that the user will not be able to duel that player if they exit a duel with out getting any rewards
		SingletonConfig<GuildController>.Instance.ClearDuelPlayers();
		SingletonConfig<GuildController>.Instance.Pull(null, false);

		SingletonConfig<OnboardingManager>.Instance.SendEvent("MapFromLoad");

		if (Singleton<MusicManager>.Instance)
		{
			Singleton<MusicManager>.Instance.PlayMusic(MusicManager.MusicType.Map);
		}

		// Fusion opens only when GameMode is Invalid at this point. After a campaign return it has
		// just been reset to Invalid, but after an Arena return it is still Arena here, because
		// the Arena block below resets it later.
		if (Singleton<CardFusionUI>.Instance != null && Singleton<Session>.Instance.Player.Duplicates.Count > 0 && Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Invalid)
		{
			Singleton<CardFusionUI>.Instance.OpenFusionUI(Singleton<Session>.Instance.Player.Duplicates);
		}

		// If in Arena now closed, set to invalid
		if (SingletonConfig<Arena>.Instance)
		{
			// An Arena return shows the arena UI unless the player quit, then consumes the mode.
			// Any other mode just refreshes arena data.
			if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena)
			{
				if (!SingletonConfig<Arena>.Instance.Quit)
				{
					SingletonConfig<Arena>.Instance.ShowUI();
				}

				Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
			}
			else
			{
				SingletonConfig<Arena>.Instance.Pull(null);
			}
		}

		// If in Gauntlet now closed, Launch it!
		if (SingletonConfig<Gauntlet>.Instance)
		{
			// The gauntlet UI reopens only for an attempt still in progress. The mode is consumed
			// either way, and the fresh pull happens only when the gauntlet is enabled.
			if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Gauntlet)
			{
				if (SingletonConfig<Gauntlet>.Instance.CurrentAttempt != null &&
					SingletonConfig<Gauntlet>.Instance.CurrentAttempt.IsInProgress)
					SingletonConfig<Gauntlet>.Instance.ActivateUI();

				Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
			}
			else if (Gauntlet.DO_ENABLE_GAUNTLET)
			{
				SingletonConfig<Gauntlet>.Instance.Pull(null);
			}
		}

		if (SingletonConfig<GoldConversion>.Instance != null)
		{
			SingletonConfig<GoldConversion>.Instance.Pull(null);
		}

		if (SingletonConfig<GuildController>.Instance  &&  Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildDuel)
		{
			// Goes through OnLocationTapped with the Guild value. That case queues the coming-soon
			// message box. Unlike Arena and Gauntlet, this path does not reset GameMode.
			OnLocationTapped((int)MapLocation.Guild);
		}

		if (SingletonConfig<GuildWarController>.Instance)
		{
			// A return from a guild war battle shows its battle log. Otherwise the war data is
			// pulled only for unlocked guilds, with the periodic announcement as the completion
			// callback.
			if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
			{
				SingletonConfig<GuildWarController>.Instance.ShowBattlelog();
			}
			else if (SingletonConfig<GuildController>.Instance.IsUnlocked())
			{
				SingletonConfig<GuildWarController>.Instance.Pull(SingletonConfig<GuildWarController>.Instance.PresentPeriodicAnnouncement, false);
			}
		}

		if (SingletonConfig<BountyManager>.Instance != null)
		{
			SingletonConfig<BountyManager>.Instance.Pull();
		}

		if(SingletonConfig<DailyQuests>.Instance != null && SingletonConfig<DailyQuests>.Instance.ShouldShowDailyQuests())
        {
			SingletonConfig<DailyQuests>.Instance.ShowUI();
        }

		Singleton<ProgressEvents>.Instance.Show();

		// Logging into Kongregate servers if playing via Kongregate
		Singleton<Session>.Instance.CheckForSocialAccountProgress();
		if (!KongIdAdded)
		{
			Singleton<Session>.Instance.SetKongregatePlayerId();
			KongIdAdded = true;
		}

		//Last thing we do is check and request surfaces - this allows all onboarding / adverts etc to run first
		SingletonConfig<Shop>.Instance.Pull(() => SingletonConfig<Shop>.Instance.RequestSurfaceItem(), false);
		StartCoroutine(SingletonConfig<Shop>.Instance.ShowSubscriptionCollection());

		//Ping the rating prompt
		SingletonConfig<Shop>.Instance.GetComponent<RatingPrompt>().Pull();
	}

	/// <summary>
	/// Ticks both controllers before the per-frame texts, so a text is refreshed only if the
	/// activation pass left its object active.
	/// </summary>
	private void Update()
	{
		activation.Update();
		stateController.Update();

		// This hack is here since, it seems to be taking very long to authenticate when first
		// Loading the game. But it is hard to piin point exactly what part of the app is taking
		// So long before we get here.

		if( Singleton<Session>.Instance.ShouldAuthenticateSocialUser && ReadyToAuthenticate)
        {
			// The request is cleared before the check below, so it is used up even when
			// ShouldTryToAuthenticate says no.
			Singleton<Session>.Instance.ShouldAuthenticateSocialUser = false;

			if (ShouldTryToAuthenticate())
				Social.localUser.Authenticate(ProcessAuthentication);
		}

		// Update special offer timer text displayed
		if (specialOfferTimeLeft.gameObject.activeInHierarchy)
			specialOfferTimeLeft.text = string.Empty;

		// Update special offer sprite
		if (specialOfferSideButtonImage.gameObject.activeInHierarchy)
			specialOfferSideButtonImage.sprite = SingletonConfig<Shop>.Instance.GetSpecialOfferSideButton();

		// Update guild wars button title
		if (guildWarsSideButton.gameObject.activeInHierarchy &&
			SingletonConfig<GuildWarController>.Instance.GuildWarEventToAnnounce != null &&
			SingletonConfig<GuildWarController>.Instance.SecondsToEventStart >= 0)
		{
			// SecondsToEventStart is whole seconds. For example, 3725 becomes the TimeSpan
			// 01:02:05, which goes into the localised format string.
			TimeSpan t = new TimeSpan(0, 0, SingletonConfig<GuildWarController>.Instance.SecondsToEventStart);
			guildWarsButtonTitle.text = string.Format (StringExtension.Localise("GW_WARS_START"), t);
		}

		// Update daily quests timer and progress for the sidebar button
		if((SingletonConfig<DailyQuests>.Instance != null) && SingletonConfig<DailyQuests>.Instance.IsActive())
        {
			// The cast drops the fraction, so 59.9 seconds shows as 00:00:59.
			TimeSpan t = new TimeSpan(0, 0, (int)SingletonConfig<DailyQuests>.Instance.secondsToNextDailyQuests);
			dailyQuestsTimer.text = string.Format("{0}", t);
		}
	}

	/// <summary>
	/// Returns true on the first archetype with an upgradeable ability. An empty archetype list
	/// gives false.
	/// </summary>
	private bool ShouldShowHeroUpgradeAlert()
	{
		List<Archetype> archetypes = Singleton<Session>.Instance.Player.Archetypes;

		foreach (Archetype archetype in archetypes)
		{
			if (archetype.CanUpgradeAbility())
			{
				return true;
			}
		}
		return false;
	}

	private bool ShouldShowCardUpgradeAlert()
	{
		return Singleton<Session>.Instance.Player.FeederCards.Count > 0;
	}

	/// <summary>
	/// The dungeons check is skipped when the reference is missing. Any state other than "Inactive"
	/// hides the side buttons before the shop checks run.
	/// </summary>
	private bool			CanShowSideButtons()
	{
		if (dungeons && dungeons.CurrentState != "Inactive")
		{
			return false;
		}

		return CanShowShopButton();
	}

	/// <summary>
	/// Checks run in order and the first match returns false. Only the LetterBox check guards its
	/// singleton for null. BountyIntro blocks only while its machine is in "PulseBountyBoard".
	/// </summary>
	private bool CanShowShopButton()
	{
		if (CardOpeningUI.IsActive())
		{
			return false;
		}
		else if (dungeons && dungeons.CurrentState == "ShowLocation")
		{
			return false;
		}
		else if (Singleton<HeroManagementUI>.Instance.IsActive())
		{
			return false;
		}
		else if (PitUI.IsActive())
		{
			return false;
		}
		else if (GauntletUI.SM.CurrentState != "Inactive")
		{
			return false;
		}
		else if (Singleton<EvolutionUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
		{
			return false;
		}
		else if (Singleton<ProgressEvents>.Instance.IsShowing())
		{
			return false;
		}
		else if (Singleton<LetterBox>.Instance && !Singleton<LetterBox>.Instance.IsFullyOff())
		{
			return false;
		}
		else if (Singleton<BountiesUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
		{
			return false;
		}
		else if (SingletonConfig<OnboardingManager>.Instance.GetStep<BountyIntro>() != null && SingletonConfig<OnboardingManager>.Instance.GetStep<BountyIntro>().GetComponent<StateMachine>().CurrentState == "PulseBountyBoard")
		{
			return false;
		}
		else if (SingletonConfig<Challenges>.Instance != null && SingletonConfig<Challenges>.Instance.WaitingForOnboardingToFinish)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// False when the window is missing. Otherwise the window must be open, with neither card
	/// opening nor evolution active.
	/// </summary>
	private bool ShouldShowTeamOrderWindow()
	{
		if (Singleton<FrontEnd>.Instance.teamOrderWindow)
		{
			return Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() &&
				!CardOpeningUI.IsActive() &&
				!Singleton<EvolutionUI>.Instance.IsActive();
		}

		return false;
	}

	public void				FlashWhite()
	{
	}

	public void				BackToMainMap()
	{
		Singleton<WorldMap>.Instance.OnCampaignTapped();
	}

	/// <summary>
	/// Static availability check by location. Apothecary, HeroCards, LEFT_BOOK, Pets and unknown
	/// values fall through to false. DoomTower is gated by the Gauntlet unlock, and the Gauntlet
	/// location by the Challenges unlock.
	/// </summary>
	public static bool IsLocationAvailable(FrontEnd.MapLocation location)
	{
		switch (location)
		{
		case FrontEnd.MapLocation.Campaign:
			return true;
		case FrontEnd.MapLocation.KingsArena:
			return SingletonConfig<Arena>.Instance.IsUnlocked();
		case FrontEnd.MapLocation.DoomTower:
			return SingletonConfig<Gauntlet>.Instance.IsUnlocked();
		case FrontEnd.MapLocation.Tavern:
			return true;
		case FrontEnd.MapLocation.Gauntlet:
			return SingletonConfig<Challenges>.Instance.IsUnlocked();
		case FrontEnd.MapLocation.Guild:
			return SingletonConfig<GuildController>.Instance.IsUnlocked();
		case FrontEnd.MapLocation.Bounty:
			return SingletonConfig<BountyManager>.Instance.IsUnlocked();
		case FrontEnd.MapLocation.HeroHire:
			return true;
		}

		return false;
	}

	/// <summary>
	/// True when the open dungeon sequences include one whose Id matches campaignLocation.
	/// campaignLocation must be assigned before any sequence is compared.
	/// </summary>
	public bool					IsTrainingGroundsComplete()
	{
		return SingletonConfig<DungeonManager>.Instance.OpenDungeonSequences.Find(x => x.Id == campaignLocation.Id) != null;
	}

	/// <summary>
	/// The duplicate limit applies only to Campaign, KingsArena and DoomTower. If an archetype has
	/// too many duplicates, the tap shows the warning and never reaches the location, whichever
	/// button is chosen.
	/// </summary>
	public void OnLocationTapped(int l)
    {
		MapLocation location = (MapLocation)l;
		if (location == MapLocation.Campaign ||
			location == MapLocation.KingsArena ||
			location == MapLocation.DoomTower)
		{
			Archetype archetype = Singleton<Session>.Instance.Player.GetArchetypeWithTooManyDuplicates();
			if (archetype != null)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("CARD_DUPLICATE_LIMIT_WARNING"), true,
					new List<MessageBox.ButtonData>() {
						new MessageBox.ButtonDataAction(StringExtension.Localise("FE_YES"), (MessageBox.ButtonData o) =>
							{
								// The "yes" action opens card management focused on the archetype
								// that triggered the warning.
								Singleton<HeroManagementUI>.Instance.Open(HeroManagementUI.EMode.CardManagement, archetype);
							}, MessageBox.ButtonData.ButtonType.Generic),
						new MessageBox.ButtonData(StringExtension.Localise("FE_NO"), MessageBox.ButtonData.ButtonType.Cancel)});
				return;
			}
		}
		// Values with no case, such as HeroCards, Pets or an out-of-range int, do nothing.
		switch (location)
		{
			case FrontEnd.MapLocation.Campaign:
				Singleton<WorldMap>.Instance.OnCampaignTapped();
				return;
			case FrontEnd.MapLocation.KingsArena:
				SingletonConfig<Arena>.Instance.ShowUI();
				return;
			case FrontEnd.MapLocation.DoomTower:
				if (Gauntlet.DO_ENABLE_GAUNTLET)
				{
					// A lost gauntlet attempt must be confirmed first, and the rewards pop-up
					// shows in the confirmation callback. Otherwise the map handles the tap.
					if (SingletonConfig<Gauntlet>.Instance.CurrentAttempt != null &&
						SingletonConfig<Gauntlet>.Instance.CurrentAttempt.state == Gauntlet.AttemptState.Lost)
					{
						SingletonConfig<Gauntlet>.Instance.ConfirmLose(SingletonConfig<Gauntlet>.Instance.CurrentAttempt.eventId,
							() => { SingletonConfig<Gauntlet>.Instance.ShowRewardsPopUp(); });
					}
					else
					{
						Singleton<WorldMap>.Instance.OnGauntletTapped();
					}
				}
				else
				{
					Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("LOCATION_NAME_COMING_SOON"), true,
						new List<MessageBox.ButtonData>() {
							new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)});
				}
				return;
			case FrontEnd.MapLocation.Gauntlet:
				Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("LOCATION_NAME_COMING_SOON"), true,
					new List<MessageBox.ButtonData>() {
						new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)});
				return;
			case FrontEnd.MapLocation.Tavern:
				Singleton<HeroManagementUI>.Instance.Open(HeroManagementUI.EMode.HireAndTrain, null);
				return;
			case FrontEnd.MapLocation.Apothecary:
				return;
			case FrontEnd.MapLocation.Guild:
				Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("LOCATION_NAME_COMING_SOON"), true,
					new List<MessageBox.ButtonData>() {
						new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)});
				return;
			case FrontEnd.MapLocation.Bounty:
				Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("LOCATION_NAME_COMING_SOON"), true,
					new List<MessageBox.ButtonData>() {
						new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)});
				return;
			case FrontEnd.MapLocation.HeroHire:
                // When the owned archetype count reaches the available count, the tavern shows the
                // all-hired message. For example, 5 available and 5 owned shows the message rather
                // than the hire screen.
                if (SingletonConfig<ArchetypeManager>.Instance.GetAvailableArchetypes().Count <= Singleton<Session>.Instance.Player.Archetypes.Count)
                {
                    Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("TAVERN_ALL_HIRED"), true,
				    	new List<MessageBox.ButtonData>() {
						    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)});
                }
                else
                {
                    Singleton<TavernUI>.Instance.OpenHireScreen();
                }
                return;
		}
	}

	/// <summary>
	/// A missing key allows an attempt, a stored 1 blocks it, and any other stored value allows it.
	/// </summary>
	private bool ShouldTryToAuthenticate()
	{
		if (PlayerPrefs.HasKey("failed_google_play_authentication"))
		{
			return !(PlayerPrefs.GetInt("failed_google_play_authentication") == 1);
		}

		return true;
	}

	// This method gets called when the player has been signed in
	private void ProcessAuthentication(bool success)
	{
		// Success stores 0 and failure stores 1, saving each time. Once 1 is stored, both callers
		// skip authentication, and only a success writes the key back to 0.
		if (success)
		{
			// Authentication succeed
			Debug.Log("Authenticated, checking achievements");

			Social.LoadAchievements(ProcessLoadedAchievements);

			PlayerPrefs.SetInt("failed_google_play_authentication", 0);
			PlayerPrefs.Save ();
		}
		else
		{
			Debug.Log( "Social Failed to authenticate" );
			PlayerPrefs.SetInt("failed_google_play_authentication", 1);
			PlayerPrefs.Save ();
		}
	}

	/// <summary>
	/// Only logs the count of loaded achievements. An empty array is logged as an error.
	/// </summary>
	void ProcessLoadedAchievements(IAchievement[] achievements)
	{

		if (achievements.Length == 0)
			Debug.Log ("Error: no achievements found");
		else
		{
			string achievementText = "Got " + achievements.Length + " achievements";
			Debug.Log (achievementText);
		}
	}

	/// <summary>
	/// Pause with false means the app has resumed. Each resume retries authentication under the
	/// same PlayerPrefs gate.
	/// </summary>
	void OnApplicationPause(bool pause)
	{
		if (!pause && ShouldTryToAuthenticate())
		{
			Social.localUser.Authenticate(ProcessAuthentication);
		}
	}

	/// <summary>
	/// A button with exactly two children gets the highlight under its second child, any other
	/// button under itself. Passing false to SetParent keeps the prefab's local position, rotation
	/// and scale.
	/// </summary>
	public void CreateSideButtonHightlight(GameObject button)
	{
		Transform t = button.transform;

		if (button.transform.childCount == 2)
		{
			t = button.transform.GetChild(1);
		}
		GameObject highlight = GameObject.Instantiate(SideButtonHighlightPrefab) as GameObject;
		highlight.transform.SetParent(t, false);
	}

	public void DestroySideButtonHightlight(GameObject button)
	{
		// Only the first ParticleSystemAutoDestroy found in the button or its active children is
		// shut down. Nothing happens when none is found.
		ParticleSystemAutoDestroy particle = button.GetComponentInChildren<ParticleSystemAutoDestroy>();

		if (particle)
			particle.ShutDown();
	}

	/// <summary>
	/// Writes the raw counts with no check, so 2 and 5 display as "2/5".
	/// </summary>
	public void UpdateCompletedDailyQuests(int completed, int total)
	{
		dailyQuestsCompleted.text = $"{completed}/{total}";
	}
}
