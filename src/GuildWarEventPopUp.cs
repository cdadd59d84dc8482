/*
 * Drives a guild war event popup whose screens follow string states of the StateMachine on the
 * same GameObject. Awake registers a visibility predicate for each panel with the
 * ActivationController. Those predicates are re-checked on every state change and every frame, so
 * code changes screens by sending state machine events rather than toggling panels. Entering a
 * state triggers setup: cards and main-screen text, end-of-event text, or the winners list fetched
 * from GuildWarController. Update pumps the crest icon loader, refreshes countdown text and
 * retries the winners setup. Each setup replaces button listeners, so repeated visits never stack
 * handlers.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuildWarEventPopUp : MonoBehaviour
{
	/// <summary>
	/// Holds each panel with the predicate registered in Awake; activation.Update() re-evaluates
	/// them after a state change and once per frame.
	/// </summary>
	private ActivationController activation = new ActivationController();

	public GameObject ui;

	public GameObject mainScreen;

	public GameObject infoPopUp;

	public GameObject warningPopUp;

	public GameObject declaredPopUp;

	public GameObject endOfEventPopUp;

	public GameObject winnersAnnouncedPopUp;

	public TMPro.TextMeshProUGUI eventNameText;

	public GameObject startBox;

	public TMPro.TextMeshProUGUI startText;

	public GameObject endBox;

	public TMPro.TextMeshProUGUI endText;

	public GameObject importantInfoContainer;

	public TMPro.TextMeshProUGUI importantInfoText;

	public TMPro.TextMeshProUGUI noteDescriptionText;

	public TMPro.TextMeshProUGUI countdownText;

	public TMPro.TextMeshProUGUI battlegroundEffectText;

	public Image battlegroundEffectIcon;

	public TMPro.TextMeshProUGUI bragObjectiveText;

	public TMPro.TextMeshProUGUI extraInfoText;

	public TMPro.TextMeshProUGUI eventStartedText;

	public GameObject effectIconPosition;

	public GameObject bestRewardPosition;

	public GameObject helpCardPosition;

	public Button helpButton;

	public Button backButton;

	public Button infoButton;

	public Button rewardsButton;

	public Button warButton;

	public Button joinGuildButton;

	public Button signUpButton;

	public Button goToGuildButton;

	public TMPro.TextMeshProUGUI infoBragText;

	public TMPro.TextMeshProUGUI infoSpecialCardText;

	public Button infoCloseButton;

	public TMPro.TextMeshProUGUI warningMinPlayersText;

	public Button recruitButton;

	public Button warningCloseButton;

	public TMPro.TextMeshProUGUI guildmasterText;

	public TMPro.TextMeshProUGUI eventStartCountdownText;

	public TMPro.TextMeshProUGUI pointsMultiplierText;

	public GameObject bragCardPosition;

	public Button declaredCloseButton;

	public Button tellGuildButton;

	public Button warBoxButton;

	public TMPro.TextMeshProUGUI endGuildmasterText;

	public Button endCloseButton;

	public Button endRewardsButton;

	public TMPro.TextMeshProUGUI winnersCongratsText;

	public GameObject topWinnersEntries;

	public GameObject topWinnersPrefab;

	public Button winnersCloseButton;

	public Button winnersRewardsButton;

	/// <summary>
	/// Created when the popup leaves Inactive to load the guild crest icons. Update sets it back to
	/// null once it reports HasLoaded. While it is non-null, the winners request is deferred.
	/// </summary>
	private OnDemandReferenceLoader onDemandReferenceLoader;

	/// <summary>
	/// Set at the end of SetupWinnersAnnounced and cleared each time the popup opens. It keeps the
	/// winners panel hidden until its content is filled, and it stops Update from requesting
	/// winners again.
	/// </summary>
	private bool AlreadySet;

	public StateMachine SM => _SM;

	private StateMachine _SM
	{
		get;
		set;
	}

	/// <summary>
	/// True once SetUpCards has built the card objects; cleared on return to Inactive so the next
	/// opening rebuilds them. The main screen stays hidden until it is set.
	/// </summary>
	private bool Ready
	{
		get;
		set;
	}

	private void Awake()
	{
		_SM = GetComponent<StateMachine>();
		// The whole UI shows only outside Inactive, and only while the shop is not in ShopOpen and
		// hero management is not open; each singleton is null-checked before it is read.
		activation.Add(ui, () => (!(SM.CurrentState != "Inactive") || (!((Object)Singleton<ShopUI>.Instance == (Object)null) && SingletonConfig<Shop>.Instance.SM.CurrentState == "ShopOpen") || (!((Object)Singleton<HeroManagementUI>.Instance == (Object)null) && Singleton<HeroManagementUI>.Instance.IsOpen())) ? false : true, false);
		// Not hidden for InfoPopUp, WarningPopUp or DeclaredPopUp, so the main screen stays
		// visible behind those popups but not behind the end-of-event or winners screens.
		activation.Add(mainScreen, () => (!Ready || SM.CurrentState == "Inactive" || SM.CurrentState == "EndOfEvent" || SM.CurrentState == "WinnersAnnounced") ? false : true, false);
		activation.Add(infoPopUp, () => (SM.CurrentState == "InfoPopUp") ? true : false, false);
		activation.Add(warningPopUp, () => (SM.CurrentState == "WarningPopUp") ? true : false, false);
		activation.Add(declaredPopUp, () => (SM.CurrentState == "DeclaredPopUp") ? true : false, false);
		activation.Add(endOfEventPopUp, () => (SM.CurrentState == "EndOfEvent") ? true : false, false);
		// Waits for AlreadySet so the panel never appears empty, and stays hidden while a daily
		// login UI exists and is active.
		activation.Add(winnersAnnouncedPopUp, () => (SM.CurrentState == "WinnersAnnounced" && AlreadySet && ((Object)Singleton<DailyLoginUI>.Instance == (Object)null || !Singleton<DailyLoginUI>.Instance.IsActive())) ? true : false, false);
	}

	public bool Active => SM.CurrentState != "Inactive";

	public void Deactivate()
	{
		SM.SendEvent("Back");
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Panels are switched first, so the setup below writes into objects that already match the
		// new state.
		activation.Update();
		if (change.To == "MainScreen")
		{
			// Cards are built only once per opening; Ready is cleared when the popup returns to
			// Inactive.
			if (!Ready)
			{
				SetUpCards();
			}
			SetUpMainScreen();
		}
		if (change.To == "EndOfEvent")
		{
			SetupEndOfEvent();
		}
		// If a crest load is still running, the request is left to Update, which issues it once
		// the loader has been cleared and AlreadySet is still false.
		if (change.To == "WinnersAnnounced" && onDemandReferenceLoader == null)
		{
			SingletonConfig<GuildWarController>.Instance.GetEventWinners(delegate
			{
				SetupWinnersAnnounced();
			});
		}
		// Opening from Inactive queues every GuildUI crest icon for loading and clears AlreadySet,
		// so winner entries are rebuilt for this opening.
		if (change.From == "Inactive" && change.To != "Inactive")
		{
			onDemandReferenceLoader = new OnDemandReferenceLoader();
			foreach (OnDemandSprite crestIcon in Singleton<GuildUI>.Instance.crestIcons)
			{
				onDemandReferenceLoader.AddReference(crestIcon, null);
			}
			onDemandReferenceLoader.Load();
			AlreadySet = false;
		}
		// Closing unloads the crest icons and clears Ready; a transition with an empty From, or
		// from Inactive, is skipped.
		if (change.To == "Inactive" && change.From != string.Empty && change.From != "Inactive")
		{
			foreach (OnDemandSprite crestIcon in Singleton<GuildUI>.Instance.crestIcons)
			{
				crestIcon.Unload(true);
			}
			Ready = false;
		}
	}

	private void Update()
	{
		// The loader is pumped until HasLoaded and then dropped. The else branch also runs when it
		// is already null.
		if (onDemandReferenceLoader != null && !onDemandReferenceLoader.HasLoaded)
		{
			onDemandReferenceLoader.Update();
		}
		else
		{
			onDemandReferenceLoader = null;
		}
		activation.Update();
		if (SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
		{
			// Seconds become a TimeSpan for the localised format string; for example, 3725 seconds
			// gives 1 h 2 min 5 s, which prints as 01:02:05.
			System.TimeSpan timeToEnd = new System.TimeSpan(0, 0, SingletonConfig<GuildWarController>.Instance.SecondsToEventEnd);
			if (_SM.CurrentState == "MainScreen")
			{
				// Countdown text is rewritten every frame, but only on the screen that shows it.
				countdownText.text = string.Format("GW_ENDS_IN".Localise(), timeToEnd);
			}
		}
		else
		{
			System.TimeSpan timeToStart = new System.TimeSpan(0, 0, SingletonConfig<GuildWarController>.Instance.SecondsToEventStart);
			if (_SM.CurrentState == "MainScreen")
			{
				countdownText.text = string.Format("GW_ALERT_BEGINS".Localise(), timeToStart);
			}
			if (_SM.CurrentState == "DeclaredPopUp")
			{
				eventStartCountdownText.text = string.Format("GW_EVENT_BEGINS_IN".Localise(), timeToStart);
			}
		}
		// Repeats every frame while on the winners state until SetupWinnersAnnounced sets
		// AlreadySet.
		if (SM.CurrentState == "WinnersAnnounced" && onDemandReferenceLoader == null && !AlreadySet)
		{
			SingletonConfig<GuildWarController>.Instance.GetEventWinners(delegate
			{
				SetupWinnersAnnounced();
			});
		}
	}

	/// <summary>
	/// Runs on every entry to MainScreen. It rebinds the buttons, then shows or hides them by guild
	/// membership, role, sign-up status and whether the event is running. It then fills the text
	/// from GetRelevantEvent.
	/// </summary>
	private void SetUpMainScreen()
	{
		// Null when the player has no guild or is not found in it; such players count as neither
		// leader nor co-leader below.
		GuildMember guildMember = (!(SingletonConfig<GuildController>.Instance.PlayerGuild != null)) ? null : SingletonConfig<GuildController>.Instance.PlayerGuild.GetMember(Singleton<Session>.Instance.PlayerId);
		// Only the leader or a co-leader may sign the guild up. Players without a guild count as
		// neither.
		bool isLeaderOrCoLeader = guildMember != null && ((guildMember.position == EGuildPosition.Leader) || guildMember.position == EGuildPosition.CoLeader);
		// Each button is optional and null-checked. Listeners are removed before adding, because
		// this method runs again on every return to MainScreen.
		if ((Object)backButton != (Object)null)
		{
			backButton.onClick.RemoveAllListeners();
			backButton.onClick.AddListener(delegate
			{
				_SM.SendEvent("Back");
			});
		}
		if ((Object)infoButton != (Object)null)
		{
			infoButton.onClick.RemoveAllListeners();
			infoButton.onClick.AddListener(delegate
			{
				ShowInfoBox();
			});
		}
		if ((Object)rewardsButton != (Object)null)
		{
			rewardsButton.onClick.RemoveAllListeners();
			rewardsButton.onClick.AddListener(delegate
			{
				SingletonConfig<GuildWarController>.Instance.InstantiateRewardsUI();
			});
		}
		if ((Object)helpButton != (Object)null)
		{
			helpButton.onClick.RemoveAllListeners();
			helpButton.onClick.AddListener(delegate
			{
				OpenGuildWarGachaBox();
			});
			UIDesaturate helpDesaturate = helpButton.GetComponent<UIDesaturate>();
			// The help button is always drawn at full colour here.
			helpDesaturate.SetDesaturation(0f);
		}
		if ((Object)warButton != (Object)null)
		{
			// Shown only when the player has a guild, the guild is signed up and the event is
			// running.
			warButton.gameObject.SetActive(SingletonConfig<GuildController>.Instance.PlayerGuild != null && SingletonConfig<GuildWarController>.Instance.SignedUp && SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent());
			warButton.onClick.RemoveAllListeners();
			warButton.onClick.AddListener(delegate
			{
				SingletonConfig<GuildWarController>.Instance.ShowBattlelog();
				_SM.SendEvent("Back");
			});
		}
		if ((Object)joinGuildButton != (Object)null)
		{
			joinGuildButton.gameObject.SetActive(SingletonConfig<GuildController>.Instance.PlayerGuild == null);
			joinGuildButton.onClick.RemoveAllListeners();
			joinGuildButton.onClick.AddListener(delegate
			{
				SingletonConfig<GuildController>.Instance.ShowUI();
				_SM.SendEvent("Back");
			});
		}
		if ((Object)signUpButton != (Object)null)
		{
			// Only a leader or co-leader of a guild that has not signed up sees this button.
			signUpButton.gameObject.SetActive(SingletonConfig<GuildController>.Instance.PlayerGuild != null && !SingletonConfig<GuildWarController>.Instance.SignedUp && isLeaderOrCoLeader);
			signUpButton.onClick.RemoveAllListeners();
			signUpButton.onClick.AddListener(delegate
			{
				// Too few members opens the recruit warning. During a running event, sign-up
				// leaves the popup and opens the battle log in the completion callback. Before the
				// event, sign-up passes no callback and shows the declared popup.
				if (SingletonConfig<GuildWarController>.Instance.GuildHasNumberOfPlayersRequired())
				{
					if (SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
					{
						SingletonConfig<GuildWarController>.Instance.EventSignUp(delegate
						{
							SingletonConfig<GuildWarController>.Instance.ShowBattlelog();
						});
						_SM.SendEvent("Back");
					}
					else
					{
						SingletonConfig<GuildWarController>.Instance.EventSignUp(null);
						ShowDeclaredBox();
					}
				}
				else
				{
					ShowRecruitPlayersBox();
				}
			});
		}
		if ((Object)goToGuildButton != (Object)null)
		{
			// Before the event, shown when signed up or when the player cannot declare. During the
			// event, shown only to non-leaders of an unsigned guild. For example, a leader who has
			// not signed up before the event sees sign-up instead.
			bool showGoToGuild = false;
			if (SingletonConfig<GuildController>.Instance.PlayerGuild != null)
			{
				if (!SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
				{
					if (SingletonConfig<GuildWarController>.Instance.SignedUp || !isLeaderOrCoLeader)
					{
						showGoToGuild = true;
					}
				}
				else if (!SingletonConfig<GuildWarController>.Instance.SignedUp && !isLeaderOrCoLeader)
				{
					showGoToGuild = true;
				}
			}
			goToGuildButton.gameObject.SetActive(showGoToGuild);
			goToGuildButton.onClick.RemoveAllListeners();
			goToGuildButton.onClick.AddListener(delegate
			{
				SingletonConfig<GuildController>.Instance.ShowUI();
				_SM.SendEvent("Back");
			});
		}
		GuildWarEvent relevantEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
		// The two localised notes are joined with a space; the second takes minPlayersGuild.
		noteDescriptionText.text = "GW_LEAVING_NOTIFY".Localise() + " " + string.Format("GW_GUILD_SIZE_NOTIFY".Localise(), relevantEvent.minPlayersGuild);
		// A running event replaces the start and end boxes with one status line; the info box then
		// depends on sign-up, guild and role.
		if (SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
		{
			eventStartedText.gameObject.SetActive(true);
			startBox.SetActive(false);
			endBox.SetActive(false);
			if (SingletonConfig<GuildWarController>.Instance.SignedUp)
			{
				eventStartedText.text = "GW_EVENT_STARTED".Localise();
				importantInfoContainer.SetActive(false);
			}
			else
			{
				eventStartedText.text = "GW_LATE_TO_PARTY".Localise();
				if (SingletonConfig<GuildController>.Instance.PlayerGuild == null)
				{
					extraInfoText.gameObject.SetActive(false);
					importantInfoContainer.SetActive(true);
					importantInfoText.text = "GW_BE_IN_GUILD".Localise();
				}
				else if (!isLeaderOrCoLeader)
				{
					extraInfoText.gameObject.SetActive(true);
					extraInfoText.text = "GW_TELL_TO_DECLARE".Localise();
					importantInfoContainer.SetActive(true);
					importantInfoText.text = "GW_CANNOT_DECLARE".Localise();
				}
				else
				{
					importantInfoContainer.SetActive(false);
					extraInfoText.gameObject.SetActive(false);
				}
			}
		}
		else
		{
			eventStartedText.gameObject.SetActive(false);
			startBox.SetActive(true);
			endBox.SetActive(true);
			// Dates are converted to local time and printed as dd/MM/yy plus H:mm:ss, the two
			// arguments of the localised format.
			startText.text = string.Format("GW_START_TIME".Localise(), relevantEvent.startDate.ToLocalTime().ToString("dd/MM/yy"), relevantEvent.startDate.ToLocalTime().ToString("H:mm:ss"));
			endText.text = string.Format("GW_ENDS_TIME".Localise(), relevantEvent.endDate.ToLocalTime().ToString("dd/MM/yy"), relevantEvent.endDate.ToLocalTime().ToString("H:mm:ss"));
			if (SingletonConfig<GuildWarController>.Instance.SignedUp)
			{
				extraInfoText.gameObject.SetActive(false);
				importantInfoContainer.SetActive(true);
				importantInfoText.text = "GW_GUILD_DECLARED".Localise();
			}
			else if (SingletonConfig<GuildController>.Instance.PlayerGuild == null)
			{
				extraInfoText.gameObject.SetActive(false);
				importantInfoContainer.SetActive(true);
				importantInfoText.text = "GW_BE_IN_GUILD".Localise();
			}
			else if (!isLeaderOrCoLeader)
			{
				extraInfoText.gameObject.SetActive(true);
				extraInfoText.text = "GW_TELL_TO_DECLARE".Localise();
				importantInfoContainer.SetActive(true);
				importantInfoText.text = "GW_CANNOT_DECLARE".Localise();
			}
			else
			{
				importantInfoContainer.SetActive(false);
				extraInfoText.gameObject.SetActive(false);
			}
		}
		eventNameText.text = relevantEvent.eventName.Localise();
		if ((Object)relevantEvent.eventBrag != (Object)null)
		{
			bragObjectiveText.text = relevantEvent.eventBrag.Description;
		}
		if ((Object)relevantEvent != (Object)null)
		{
			// The key is GW_BATTLEGROUND_ followed by the upper-cased element name, with
			// elementBuff as the format argument; the icon comes from CardManager for the same
			// element.
			battlegroundEffectText.text = string.Format(("GW_BATTLEGROUND_" + relevantEvent.eventElement.ToString().ToUpper()).Localise(), relevantEvent.elementBuff);
			battlegroundEffectIcon.sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(relevantEvent.eventElement);
		}
	}

	/// <summary>
	/// Builds the brag card in the help slot and the best reward in its slot, replacing earlier
	/// children, then sets Ready. ConnectingUI Push and Pop bracket the work.
	/// </summary>
	private void SetUpCards()
	{
		GuildWarEvent relevantEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
		Singleton<ConnectingUI>.Instance.Push();
		foreach (Transform child in helpCardPosition.transform)
		{
			// Unity's Destroy takes effect at the end of the frame, so old children are gone
			// before the next render.
			Object.Destroy(child.gameObject);
		}
		GameObject helpCard = RewardCollection.CreateCardGO(relevantEvent.bragCard, relevantEvent.bragCard.CardRarity, true, true, 1);
		if (helpCard)
		{
			helpCard.transform.SetParent(helpCardPosition.transform, false);
			helpCard.transform.localPosition = Vector3.zero;
			// The card's EventTrigger is removed and its button is rewired, so a click opens the
			// gacha box instead of the card's own handlers.
			Object.Destroy(helpCard.GetComponent<UnityEngine.EventSystems.EventTrigger>());
			Button helpCardButton = helpCard.GetComponentInChildren<Button>();
			if (helpCardButton)
			{
				helpCardButton.onClick.RemoveAllListeners();
				helpCardButton.onClick.AddListener(delegate
				{
					OpenGuildWarGachaBox();
				});
			}
			CardButtonNew helpCardButtonNew = helpCard.GetComponentInChildren<CardButtonNew>();
			if (helpCardButtonNew)
			{
				// Keeps the card drawn at full colour.
				helpCardButtonNew.Desaturate = false;
			}
		}
		foreach (Transform child in bestRewardPosition.transform)
		{
			Object.Destroy(child.gameObject);
		}
		RewardContainer bestReward = relevantEvent.GetBestReward();
		GameObject bestRewardObject = bestReward.CreateRewardGO(false, true);
		bestRewardObject.transform.SetParent(bestRewardPosition.transform, false);
		bestRewardObject.transform.localPosition = Vector3.zero;
		Singleton<ConnectingUI>.Instance.Pop();
		Ready = true;
	}

	/// <summary>
	/// Rebinds the close and rewards buttons and builds the guildmaster text from three localised
	/// parts joined by spaces.
	/// </summary>
	private void SetupEndOfEvent()
	{
		if ((Object)endCloseButton != (Object)null)
		{
			endCloseButton.onClick.RemoveAllListeners();
			endCloseButton.onClick.AddListener(delegate
			{
				_SM.SendEvent("Back");
			});
		}
		if ((Object)endRewardsButton != (Object)null)
		{
			endRewardsButton.onClick.RemoveAllListeners();
			endRewardsButton.onClick.AddListener(delegate
			{
				SingletonConfig<GuildWarController>.Instance.InstantiateRewardsUI();
			});
		}
		GuildWarEvent relevantEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
		string eventEndedMessage = string.Format("GW_EVENT_ENDED".Localise(), relevantEvent.eventName.Localise());
		endGuildmasterText.text = eventEndedMessage + " " + "GW_WINNER_ANNOUNCED_SOON".Localise() + " " + "GW_PEACETIME".Localise();
	}

	/// <summary>
	/// Builds the congratulation text and rewards button state from the player's rank, then lists
	/// at most three winners. AlreadySet is set last, which reveals the panel.
	/// </summary>
	private void SetupWinnersAnnounced()
	{
		if ((Object)winnersCloseButton != (Object)null)
		{
			winnersCloseButton.onClick.RemoveAllListeners();
			winnersCloseButton.onClick.AddListener(delegate
			{
				_SM.SendEvent("Back");
			});
		}
		if ((Object)winnersRewardsButton != (Object)null)
		{
			winnersRewardsButton.onClick.RemoveAllListeners();
			winnersRewardsButton.onClick.AddListener(delegate
			{
				ShowRewardsWheel();
			});
		}
		GuildWarEvent relevantEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
		string congratsMessage = string.Format("GW_WINNERS_ANNOUNCED".Localise(), relevantEvent.eventName.Localise()) + "\n";
		// A rank of -1 in either field means no placement; the rewards button is then fully
		// desaturated and disabled.
		if (SingletonConfig<GuildWarController>.Instance.Rank == -1 || SingletonConfig<GuildWarController>.Instance.RankWithinGuild == -1)
		{
			congratsMessage += "GW_NOT_IN_GUILD_REWARD".Localise();
			UIDesaturate rewardsDesaturate = winnersRewardsButton.GetComponent<UIDesaturate>();
			float desaturation = 1f;
			rewardsDesaturate.SetDesaturation(desaturation);
			winnersRewardsButton.enabled = false;
		}
		else
		{
			GuildWarEventRewardsTier guildRewardsTier = SingletonConfig<GuildWarController>.Instance.GetGuildRewardsTier();
			if ((Object)guildRewardsTier != (Object)null)
			{
				// Percentage tiers show the tier's upper percentage. Ranked tiers show the
				// zero-based Rank plus one, so Rank 0 reads as 1.
				if (guildRewardsTier.isPercentage)
				{
					congratsMessage += string.Format("GW_ACHIEVED_REWARD_TIER".Localise(), guildRewardsTier.maxPercentage, guildRewardsTier.GetTierTitle());
				}
				else
				{
					congratsMessage += string.Format("GW_ACHIEVED_RANKED_TIER".Localise(), SingletonConfig<GuildWarController>.Instance.Rank + 1, guildRewardsTier.GetTierTitle());
				}
			}
			UIDesaturate rewardsDesaturate = winnersRewardsButton.GetComponent<UIDesaturate>();
			float desaturation = 0f;
			rewardsDesaturate.SetDesaturation(desaturation);
			winnersRewardsButton.enabled = true;
		}
		winnersCongratsText.text = congratsMessage;
		// Previous entries are destroyed first, so reopening does not duplicate rows.
		foreach (Transform child in topWinnersEntries.transform)
		{
			Object.Destroy(child.gameObject);
		}
		int shownCount = 0;
		foreach (GuildWarController.LeaderboardEntry eventWinner in SingletonConfig<GuildWarController>.Instance.EventWinners)
		{
			GameObject entryObject = Object.Instantiate(topWinnersPrefab);
			entryObject.transform.SetParent(topWinnersEntries.transform, false);
			GuildWarTopGuild topGuild = entryObject.GetComponent<GuildWarTopGuild>();
			topGuild.LeaderboardEntry = eventWinner;
			shownCount++;
			// Stops after the third entry; a shorter list shows all of its entries.
			if (shownCount >= 3)
			{
				break;
			}
		}
		AlreadySet = true;
	}

	/// <summary>
	/// Fills the info text and close button, then sends ShowInfoPopUp so the predicate shows the
	/// panel over the main screen.
	/// </summary>
	private void ShowInfoBox()
	{
		GuildWarEvent relevantEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
		infoBragText.text = string.Format("GW_INFO_DETAIL_BRAG".Localise(), relevantEvent.maximumBragBattleKeysAwardable);
		infoSpecialCardText.text = string.Format("GW_INFO_DETAIL_BRAG_CARD".Localise(), relevantEvent.bragCardBonusPointsPercentage);
		infoCloseButton.onClick.RemoveAllListeners();
		infoCloseButton.onClick.AddListener(delegate
		{
			_SM.SendEvent("Back");
		});
		_SM.SendEvent("ShowInfoPopUp");
	}

	/// <summary>
	/// Fills the declared popup after a pre-event sign-up, including an initial countdown that
	/// Update then refreshes each frame while the popup is shown.
	/// </summary>
	private void ShowDeclaredBox()
	{
		GuildWarEvent relevantEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
		guildmasterText.text = string.Format("GW_PARTICIPATING".Localise(), SingletonConfig<GuildController>.Instance.PlayerGuild.name, relevantEvent.eventName.Localise());
		pointsMultiplierText.text = string.Format("GW_BRAG_CARD_QUICK_SELL".Localise(), relevantEvent.bragCardBonusPointsPercentage);
		GameObject bragCardObject = RewardCollection.CreateCardGO(relevantEvent.bragCard, relevantEvent.bragCard.CardRarity, true, true, 1);
		if (bragCardObject)
		{
			bragCardObject.transform.SetParent(bragCardPosition.transform, false);
			bragCardObject.transform.localPosition = Vector3.zero;
		}
		System.TimeSpan timeToStart = new System.TimeSpan(0, 0, SingletonConfig<GuildWarController>.Instance.SecondsToEventStart);
		eventStartCountdownText.text = string.Format("GW_EVENT_BEGINS_IN".Localise(), timeToStart);
		declaredCloseButton.onClick.RemoveAllListeners();
		declaredCloseButton.onClick.AddListener(delegate
		{
			_SM.SendEvent("Back");
		});
		tellGuildButton.gameObject.SetActive(true);
		tellGuildButton.onClick.RemoveAllListeners();
		tellGuildButton.onClick.AddListener(delegate
		{
			SingletonConfig<GuildController>.Instance.ShowUI();
			// Sends Inactivate rather than Back, so the popup closes while the guild UI opens.
			_SM.SendEvent("Inactivate");
		});
		warBoxButton.onClick.RemoveAllListeners();
		warBoxButton.onClick.AddListener(delegate
		{
			OpenGuildWarGachaBox();
		});
		UIDesaturate warBoxDesaturate = warBoxButton.GetComponent<UIDesaturate>();
		warBoxDesaturate.SetDesaturation(0f);
		_SM.SendEvent("ShowDeclaredPopUp");
	}

	/// <summary>
	/// Shows the required member count next to the guild's current member count, for example 10
	/// required against 7 members.
	/// </summary>
	private void ShowRecruitPlayersBox()
	{
		GuildWarEvent relevantEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
		warningMinPlayersText.text = string.Format("GW_MINIMUM_REQUIREMENTS_NOT_MET".Localise(), relevantEvent.minPlayersGuild, SingletonConfig<GuildController>.Instance.PlayerGuild.members.Count);
		warningCloseButton.onClick.RemoveAllListeners();
		warningCloseButton.onClick.AddListener(delegate
		{
			_SM.SendEvent("Back");
		});
		recruitButton.gameObject.SetActive(true);
		recruitButton.onClick.RemoveAllListeners();
		recruitButton.onClick.AddListener(delegate
		{
			SingletonConfig<GuildController>.Instance.ShowUI();
			// Asks the guild info panel to open its invite flow only if that panel exists once the
			// guild UI is shown.
			if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo)
			{
				Singleton<GuildUI>.Instance.guildInfo.SM.SendEvent("InvitePlayers");
			}
			_SM.SendEvent("Inactivate");
		});
		_SM.SendEvent("ShowWarningPopUp");
	}

	private void ShowRewardsWheel()
	{
		// The tier is assigned before Populate so the wheel is filled for the guild's own tier;
		// nothing happens if no wheel object is returned.
		GameObject rewardWheelObject = SingletonConfig<GuildWarController>.Instance.InstantiateRewardWheelUI();
		if (rewardWheelObject)
		{
			GuildWarRewardWheelUI rewardWheel = rewardWheelObject.GetComponent<GuildWarRewardWheelUI>();
			rewardWheel.RewardsTier = SingletonConfig<GuildWarController>.Instance.GetGuildRewardsTier();
			rewardWheel.Populate();
		}
	}

	public void OpenGuildWarGachaBox()
	{
	}
}
