/*
 * Runs the arena front-end screens from the current state string of a sibling StateMachine
 * component. Start registers one visibility condition per panel with an ActivationController and
 * wires every button to a handler that either sends a state-machine event or validates first.
 * OnStateMachineStateChange rebuilds the content for the state being entered, such as chests, team
 * windows, opponents, the battle log and reward tiers. Update refreshes the power scores and
 * refresh cost for the current state. SelectOpponent must run before the Battle state is entered,
 * because it caches the opponent player and archetypes that the Battle branch uses to build the
 * opposing team.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using TMPro;

/// <summary>
/// Non-persistent singleton (see Persistent); other code reaches it through
/// Singleton&lt;ArenaUI&gt;.Instance.
/// </summary>
public class ArenaUI : Singleton<ArenaUI>
{
	/// <summary>
	/// Root object, shown only while CanShowArenaUI holds.
	/// </summary>
	public GameObject ui;
	public GameObject mainInfoPanel;
	public GameObject teamPanel;
	public GameObject selectOpponentPanel;
	public GameObject chooseTeamPanel;
	public GameObject arenaSeasonResults;
	public Button backButton;
	public Button rewardTiersButton;
	public Button battleLogButton;
	public Button leaderboardButton;
	public GameObject chestList;
	public Button teamInfoButton;
	public Button mainUIBattleButton;
	/// <summary>
	/// One container per state that shows weekly rules (MainInfo, TeamInfo, ChooseTeam); the two
	/// rules methods choose among them by current state.
	/// </summary>
	public Transform rulesLocationMainUI;
	public Transform rulesLocationTeamInfo;
	public Transform rulesLocationChooseTeam;
	public Image tierBadge;
	public TextMeshProUGUI tierName;
	public GameObject inSeason;

	// Team info
	public TextMeshProUGUI playerScore;
	public RectTransform teamOrderLayoutDefensive;
	public TextMeshProUGUI defensiveTeamPowerScore;
	public GameObject opponentList;
	public Image currencyIcon;
	public TextMeshProUGUI refreshCost;
	public Button refreshButton;

	// opponent 
	public ArenaOpponentUI selectedOpponent;

	// Team order
	public RectTransform teamOrderLayoutAttack;
	public Button battleButton;
	public TextMeshProUGUI attackTeamPowerScore;

	public GameObject autoBattleGO;
	public Button autoBattleButton;
	public Image autoBattleOnOffImage;
	public TextMeshProUGUI autoBattleOnOffText;
	public Sprite autoBattleOnSprite;
	public Sprite autoBattleOffSprite;

	// Leaderboard
	public GameObject leaderboardWindow;
	public ArenaLeaderboardUI leaderboard;
	public GameObject battleLog;
	public GameObject battleLogPanel;
	public GameObject noBattles;
	public Transform battleList;
	/// <summary>
	/// Visible area of the battle list, compared with the list height to scroll the log to its
	/// bottom.
	/// </summary>
	public RectTransform battleListViewport;
	public GameObject rewardTiersWindow;
	public Transform rewardTiersPanel;
	public ScrollRect rewardTiersScrollRect;
	public GameObject infoPanel;
	public TextMeshProUGUI infoText;

	public Button claimSeasonRewardsButton;

	public GameObject chestPrefab;
	public GameObject opponentPrefab;
	public GameObject battleResultPrefab;
	public GameObject weekRulesPrefab;
	public GameObject rewardTierPrefab;
	public GameObject rewardTierContainerPrefab;
	public GameObject rewardTierSeparatorPrefab;
	public GameObject rewardsPopUpPrefab;

	/// <summary>
	/// Records only the player's toggle; IsAutoBattle also requires CanAutoBattle, so a stale true
	/// has no effect while the team is incomplete.
	/// </summary>
	public bool WantsToAutoBattle { get; set; }
	private StateMachine _SM;
	public StateMachine SM { get { return _SM; } }

	/// <summary>
	/// Holds object/condition pairs added in Start; each condition is a closure, so it reads the
	/// state machine when evaluated, not when added.
	/// </summary>
	private ActivationController activation = new ActivationController();

	/// <summary>
	/// Fetches the state machine after base setup; Start's conditions and Update read _SM, so a
	/// missing StateMachine component would make them throw.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		_SM = GetComponent<StateMachine>();
	}

	protected override bool Persistent { get { return false; } }

	// Use this for initialization
	void Start ()
	{
		// infoPanel below is the one entry tied to two states, Leaderboard and RewardTiers.
		activation.Add(ui, () => { return CanShowArenaUI(); });
		activation.Add(mainInfoPanel, () => { return _SM.CurrentState == "MainInfo"; }); 
		activation.Add(teamPanel, () => { return _SM.CurrentState == "TeamInfo"; });
		activation.Add(selectOpponentPanel, () => { return _SM.CurrentState == "SelectOpponent"; });
		activation.Add(chooseTeamPanel, () => { return _SM.CurrentState == "ChooseTeam"; });
		activation.Add(leaderboardWindow, () => { return _SM.CurrentState == "Leaderboard"; });
		activation.Add(arenaSeasonResults, () => { return _SM.CurrentState == "SeasonResults"; });
		activation.Add(battleLog, () => { return _SM.CurrentState == "BattleLog"; });
		activation.Add(rewardTiersWindow, () => { return _SM.CurrentState == "RewardTiers"; });
		activation.Add(infoPanel, () => { return _SM.CurrentState == "Leaderboard" || _SM.CurrentState == "RewardTiers"; });

		// Each button clears listeners already added at runtime before adding its handler, so a
		// click runs only the handler added here.
		backButton.onClick.RemoveAllListeners();
		backButton.onClick.AddListener(() => { GoBack(); });

		rewardTiersButton.onClick.RemoveAllListeners();
		rewardTiersButton.onClick.AddListener(() => { _SM.SendEvent("ShowRewardTiers"); });

		battleLogButton.onClick.RemoveAllListeners();
		battleLogButton.onClick.AddListener(() => { _SM.SendEvent("ShowBattleLog"); });

		leaderboardButton.onClick.RemoveAllListeners();
		leaderboardButton.onClick.AddListener(() => { ShowLeaderboard(); });

		teamInfoButton.onClick.RemoveAllListeners();
		teamInfoButton.onClick.AddListener(() => { ShowTeamInfo(); });

		mainUIBattleButton.onClick.RemoveAllListeners();
		mainUIBattleButton.onClick.AddListener(() => { GetArenaOpponents(); });

		refreshButton.onClick.RemoveAllListeners();
		refreshButton.onClick.AddListener(() => { RefreshEnemies(); });

		battleButton.onClick.RemoveAllListeners();
		battleButton.onClick.AddListener(() => { Battle(); });

		claimSeasonRewardsButton.onClick.RemoveAllListeners();
		claimSeasonRewardsButton.onClick.AddListener(() => {  ClaimSeasonRewards(); });

		// Auto battle starts off on each Start; the text and sprite use the same expressions as
		// OnTapAutoBattle so the two stay in step.
		WantsToAutoBattle = false;
		autoBattleOnOffText.text = WantsToAutoBattle ? "CAMPAIGN_AUTO_PLAY_ON".Localise() : "CAMPAIGN_AUTO_PLAY_OFF".Localise();
		autoBattleOnOffImage.sprite = WantsToAutoBattle ? autoBattleOnSprite : autoBattleOffSprite;

		autoBattleButton.onClick.RemoveAllListeners();
		autoBattleButton.onClick.AddListener(() => { OnTapAutoBattle(); });

		// Reads arenaTiers[0] with no count check, so an empty tier list throws here; its minScore
		// fills the first format slot of the leaderboard info text.
		ArenaRewardTier first_tier = SingletonConfig<Arena>.Instance.arenaTiers[0];
		infoText.text = string.Format("ARENA_SEASON_LEADERBOARD_INFO".Localise(), first_tier.minScore);
	}

	/// <summary>
	/// Hides the arena while it is inactive, while hero management or card opening is active, or
	/// while the Shop state machine is in ShopOpen; the shop check is skipped when no ShopUI
	/// instance exists.
	/// </summary>
	private bool CanShowArenaUI()
	{
		return(	_SM.CurrentState != "Inactive"
			&& (Singleton<HeroManagementUI>.Instance == null || !Singleton<HeroManagementUI>.Instance.IsActive())
			&& !CardOpeningUI.IsActive()
			&& (Singleton<ShopUI>.Instance == null || SingletonConfig<Shop>.Instance.SM.CurrentState != "ShopOpen"));
	}

	// Update is called once per frame
	void Update ()
	{
		// Looked up every frame; if the object has no UIDesaturate, the auto-battle button's
		// enabled flag is not updated here either.
		UIDesaturate desaturate = autoBattleGO.GetComponent<UIDesaturate>();
		if(desaturate)
		{
			// Full desaturation (1) marks auto battle as unavailable, 0 shows it normally.
			desaturate.SetDesaturation(CanAutoBattle() ? 0.0f : 1.0f);
			autoBattleButton.enabled = CanAutoBattle();
		}

		activation.Update();

		// Attack power shows 0 until every slot is filled; empty entries are skipped, and the
		// score uses the selected archetypes with the flag true.
		if(_SM.CurrentState == "ChooseTeam")
		{
			int score = 0;
			if(Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
			{
				List<Archetype> archetypes = new List<Archetype>();
				foreach(var entry in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
				{
					if(entry != null)
					{
						archetypes.Add(entry.Archetype);
					}
				}

				score = SingletonConfig<Arena>.Instance.GetPowerScore(archetypes, true);
			}
			attackTeamPowerScore.text = "CAMPAIGN_HERO_POWER".Localise() + " " + score;
		}
		else if(_SM.CurrentState == "TeamInfo")
		{
			// The shown score comes from the stored DefensiveTeam, not the window's selection, and
			// is computed only while the window reports a complete team; the flag passed is false.
			int score = 0;
			if(Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
			{
				score = SingletonConfig<Arena>.Instance.GetPowerScore(SingletonConfig<Arena>.Instance.DefensiveTeam, false);
			}
			defensiveTeamPowerScore.text = "CAMPAIGN_HERO_POWER".Localise() + " " + score;
		}
		else if(_SM.CurrentState == "SelectOpponent")
		{
			// RefreshEnemies clears this flag, so the cost label is not updated between a refresh
			// request and the next RefreshOpponents.
			if(opponentsRefreshed)
			{
				SetUpRefreshCost();
			}
		}
	}

	public bool IsOpen()
	{
		return _SM.CurrentState != "Inactive";
	}

	/// <summary>
	/// Closes the team window and rules before sending Deactivate, because CloseDownWeeklyRulesInfo
	/// picks its container from the current state, which the event can change.
	/// </summary>
	public void Deactivate()
	{
		if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
		{
			Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
		}

		CloseDownWeeklyRulesInfo();

		_SM.SendEvent("Deactivate");
	}

	/// <summary>
	/// Leaving TeamInfo stores the defensive team first; SaveDefensiveTeam does nothing unless the
	/// team window has a complete team.
	/// </summary>
	public void GoBack()
	{
		if(_SM.CurrentState == "TeamInfo")
		{
			SaveDefensiveTeam();
		}

		_SM.SendEvent("Back");
	}

	/// <summary>
	/// SeasonResults ignores this call; ChooseTeam sends two Back events, every other state sends
	/// one.
	/// </summary>
	public void GoBackToMain()
	{
		if(_SM.CurrentState == "SeasonResults")
		{
			// Can't leave until rewards have been claimed
			return;
		}

		if(_SM.CurrentState == "ChooseTeam")
		{
			_SM.SendEvent("Back");
		}
		_SM.SendEvent("Back");
	}

	/// <summary>
	/// Nothing is removed in states other than the three rules states, or when there is no current
	/// week; the rules info is closed before its objects are destroyed.
	/// </summary>
	public void CloseDownWeeklyRulesInfo()
	{
		Transform rules = null;

		if(_SM.CurrentState == "MainInfo")
		{
			rules = rulesLocationMainUI;
		}
		else if(_SM.CurrentState == "TeamInfo")
		{
			rules = rulesLocationTeamInfo;
		}
		else if(_SM.CurrentState == "ChooseTeam")
		{
			rules = rulesLocationChooseTeam;
		}

		if(SingletonConfig<Arena>.Instance.CurrentWeek != null && rules != null)
		{
			ArenaWeekRulesUI ui = rules.GetComponentInChildren<ArenaWeekRulesUI>();
			if(ui)
			{
				ui.CloseRulesInfo();
			}

			foreach(Transform t in rules)
			{
				Destroy(t.gameObject);
			}
		}
	}

	/// <summary>
	/// Same clearing as CloseDownWeeklyRulesInfo, then a fresh rules prefab bound to the current
	/// week; Unity's Destroy takes effect at frame end, so old and new instances coexist until
	/// then.
	/// </summary>
	public void RefreshWeeklyRules()
	{
		Transform rulesLocation = null;

		if(_SM.CurrentState == "MainInfo")
		{
			rulesLocation = rulesLocationMainUI;
		}
		else if(_SM.CurrentState == "TeamInfo")
		{
			rulesLocation = rulesLocationTeamInfo;
		}
		else if(_SM.CurrentState == "ChooseTeam")
		{
			rulesLocation = rulesLocationChooseTeam;
		}

		if(SingletonConfig<Arena>.Instance.CurrentWeek != null && rulesLocation != null)
		{
			ArenaWeekRulesUI ui = rulesLocation.GetComponentInChildren<ArenaWeekRulesUI>();
			if(ui)
			{
				ui.CloseRulesInfo();
			}

			foreach(Transform t in rulesLocation)
			{
				Destroy(t.gameObject);
			}

			GameObject instance = Instantiate(weekRulesPrefab);
			// Passing false keeps the prefab's local layout values instead of its world position.
			instance.transform.SetParent(rulesLocation, false);
			instance.GetComponent<ArenaWeekRulesUI>().Week = SingletonConfig<Arena>.Instance.CurrentWeek;
		}
	}

	/// <summary>
	/// Visibility is updated first so the panel for the new state is active before its content is
	/// rebuilt below.
	/// </summary>
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();
		if(change.To == "MainInfo")
		{
			// Clears and rebuilds the chest row, one ArenaChestUI per entry of GetCurrentChests,
			// keyed by chest type.
			foreach(Transform t in chestList.transform)
			{
				Destroy(t.gameObject);
			}

			Dictionary<ArenaChest.ChestType, ArenaChest> chests = SingletonConfig<Arena>.Instance.GetCurrentChests();
			foreach(var kvp in chests)
			{
				var instance = Instantiate(chestPrefab);
				instance.transform.SetParent(chestList.transform, false);
				ArenaChestUI ui = instance.GetComponent<ArenaChestUI>();
				ui.Type = kvp.Key;
				ui.Chest = kvp.Value;
			}

			if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
			}

			// Tier and score are filled only when both a week and a season exist; the in-season
			// flag is applied in every case.
			if(SingletonConfig<Arena>.Instance.CurrentWeek != null && SingletonConfig<Arena>.Instance.CurrentSeasonId != null)
			{
				RefreshWeeklyRules();

				ArenaRewardTier tier = SingletonConfig<Arena>.Instance.PlayerTier;
				tierBadge.sprite = tier.tierBadge;
				// The badge always comes from PlayerTier, but in season the name comes from the
				// season tier for the player's rank.
				if(SingletonConfig<Arena>.Instance.PlayerInSeason)
				{
					// Display the tier we will be once the season ends
					ArenaSeasonTier season_tier = SingletonConfig<Arena>.Instance.GetSeasonTier(SingletonConfig<Arena>.Instance.PlayerRank);
					tierName.text = season_tier.GetTierName();
				}
				else
				{
					tierName.text = tier.GetTierName();
				}
				playerScore.text = SingletonConfig<Arena>.Instance.PlayerScore.ToString();
			}

			inSeason.SetActive(SingletonConfig<Arena>.Instance.PlayerInSeason);
		}
		else if(change.To == "TeamInfo")
		{
			// Logs and stops, leaving the panel without a team window, if week or season is
			// missing.
			if(SingletonConfig<Arena>.Instance.CurrentWeek == null || SingletonConfig<Arena>.Instance.CurrentSeasonId == null)
			{
				Debug.LogError("No current week or season so can't setup team info");
				return;
			}

			// Opens the window on the defensive layout with no battle button and the last flag
			// false; the stored defensive team is loaded only when the window is newly opened, so
			// an open window keeps its current picks.
			if(!Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.Show(DungeonFlow.EGameMode.Arena, SingletonConfig<Arena>.Instance.CurrentWeek.teamSize, Singleton<Session>.Instance.Player.Archetypes, null, teamOrderLayoutDefensive, false);
				Singleton<FrontEnd>.Instance.teamOrderWindow.SetUpDefaultTeam(SingletonConfig<Arena>.Instance.DefensiveTeam);
			}

			RefreshWeeklyRules();
		}
		else if(change.To == "Matchmaking")
		{
			// The team window is closed only when arriving from TeamInfo.
			if(change.From == "TeamInfo" && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
			}

			// Cached opponents are reused when present; otherwise matchmaking runs and, in its
			// callback, stores the result and sends OpponentSelection.
			if(SingletonConfig<Arena>.Instance.GetCurrentOpponents() != null && SingletonConfig<Arena>.Instance.GetCurrentOpponents().Count > 0)
			{
				_SM.SendEvent("OpponentSelection");
			}
			else
			{
				Matchmaking.Instance.FindMatches(() => { SingletonConfig<Arena>.Instance.SetCurrentOpponents(Matchmaking.Instance.Opponents); _SM.SendEvent("OpponentSelection"); });
			}
		}
		else if(change.To == "SelectOpponent")
		{
			// RefreshOpponents may itself send Back when there are no opponents.
			if(change.From == "ChooseTeam" && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
			}

			RefreshOpponents();
		}
		else if(change.To == "ChooseTeam")
		{
			// Unlike TeamInfo, CurrentWeek is not null-checked here before reading teamSize; the
			// window gets the battle button, the attack layout and the flag true.
			if(!Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.Show(DungeonFlow.EGameMode.Arena, SingletonConfig<Arena>.Instance.CurrentWeek.teamSize, Singleton<Session>.Instance.Player.Archetypes, battleButton, teamOrderLayoutAttack, true);
			}

			RefreshWeeklyRules();
		}
		else if(change.To == "Battle")
		{
			// The chosen order is saved before the window closes.
			Singleton<FrontEnd>.Instance.teamOrderWindow.SaveTeamOrder();
			Singleton<FrontEnd>.Instance.teamOrderWindow.Close();

			// We simulate on the client as if there are going to be two-heroes on
			// the opponent team (2-3v2-3) - its the easiest way to get the same
			// outcome for computed battles.
			Singleton<DungeonFlow>.Instance.OpponentTeam.Initialise(SingletonConfig<Arena>.Instance.CurrentWeek.teamSize <= 2
				? SingletonConfig<Arena>.Instance.CurrentWeek.teamSize : 2);
			// Team size is capped at 2: a week teamSize of 3 gives 2, of 1 gives 1; then the
			// cached opponent player and every cached archetype are added, so SelectOpponent must
			// have run first.
			Singleton<DungeonFlow>.Instance.OpponentTeam.player = opponentPlayer;
			
			for(int i = 0; i < opponentArchetypes.Count; ++ i)
			{
				Singleton<DungeonFlow>.Instance.OpponentTeam.AddTeamMember(opponentArchetypes[i], false);
			}

			SingletonConfig<Arena>.Instance.EnterBattle();
		}
		else if(change.To == "SeasonResults")
		{
			arenaSeasonResults.GetComponent<ArenaSeasonResultsUI>().Initialise();
		}
		else if(change.To == "BattleLog")
		{
			// Rows are rebuilt from PlayerBattles; with no battles the panel is hidden and the
			// empty message shown instead.
			foreach(Transform t in battleList)
			{
				Destroy(t.gameObject);
			}
			if(SingletonConfig<Arena>.Instance.PlayerBattles.Count > 0)
			{
				foreach(ArenaBattle b in SingletonConfig<Arena>.Instance.PlayerBattles)
				{
					var instance = Instantiate(battleResultPrefab);
					instance.transform.SetParent(battleList, false);
					instance.GetComponent<ArenaBattleResultUI>().Initialise(b);
				}

				// Resize the battle list to include latest ones and start at the bottom of the list
				RectTransform list = battleList as RectTransform;
				// Forces layout now so rect heights include the new rows; with a 900 high list in
				// a 600 high viewport, the list is moved up by 300 so the last entries show.
				LayoutRebuilder.ForceRebuildLayoutImmediate(list);
				if(list.rect.height > battleListViewport.rect.height)
				{
					list.anchoredPosition = new Vector2(0.0f, list.rect.height - battleListViewport.rect.height);
				}

				battleLogPanel.SetActive(true);
				noBattles.SetActive(false);
			}
			else
			{
				battleLogPanel.SetActive(false);
				noBattles.SetActive(true);
			}
		}
		else if(change.To == "RewardTiers")
		{
			// Tiers are built from the last index to the first; each gets a container holding its
			// reward row.
			foreach(Transform t in rewardTiersPanel)
			{
				Destroy(t.gameObject);
			}

			RectTransform player_tier = null;

			for(int i = SingletonConfig<Arena>.Instance.arenaTiers.Count-1; i >= 0; i--)
			{
				ArenaRewardTier tier = SingletonConfig<Arena>.Instance.arenaTiers[i];
				var instance = Instantiate(rewardTierContainerPrefab);
				instance.transform.SetParent(rewardTiersPanel, false);
				var rewardinstance = Instantiate(rewardTierPrefab);
				rewardinstance.GetComponent<ArenaRewardTierUI>().RewardTier = tier;
				rewardinstance.transform.SetParent(instance.transform, false);

				// A tier whose maxScore is 0 also holds every season tier: its own row shows the
				// last season tier, then separators and rows follow for the rest in falling index,
				// so with 3 season tiers the order is 2, 1, 0.
				if(tier.maxScore == 0)
				{
					int season_tier_count = SingletonConfig<Arena>.Instance.seasonTiers.Count;
					rewardinstance.GetComponent<ArenaRewardTierUI>().SeasonTier = SingletonConfig<Arena>.Instance.seasonTiers[season_tier_count-1];
					if(SingletonConfig<Arena>.Instance.PlayerInSeason &&
						SingletonConfig<Arena>.Instance.PlayerSeasonTier == SingletonConfig<Arena>.Instance.seasonTiers[season_tier_count-1])
					{
						player_tier = rewardinstance.transform as RectTransform;
					}

					for(int j = season_tier_count-2; j >= 0; j--)
					{
						ArenaSeasonTier season_tier = SingletonConfig<Arena>.Instance.seasonTiers[j];
						var separator = Instantiate(rewardTierSeparatorPrefab);
						separator.transform.SetParent(instance.transform, false);
						var seasoninstance = Instantiate(rewardTierPrefab);
						seasoninstance.GetComponent<ArenaRewardTierUI>().SeasonTier = season_tier;
						seasoninstance.transform.SetParent(instance.transform, false);
						if(SingletonConfig<Arena>.Instance.PlayerInSeason &&
							SingletonConfig<Arena>.Instance.PlayerSeasonTier == season_tier)
						{
							player_tier = seasoninstance.transform as RectTransform;
						}
					}
				}

				// The null check keeps a season-tier match; otherwise the container of the tier
				// equal to PlayerTier becomes the scroll target.
				if(player_tier == null && SingletonConfig<Arena>.Instance.PlayerTier == tier)
				{
					player_tier = instance.transform as RectTransform;
				}
			}

			// Canvases are updated so positions reflect the new rows; the offset from panel to
			// target in scroll-rect space, minus half the target's size, sets only the panel's x
			// so the player's tier lands near the view centre.
			if(player_tier != null)
			{
				Canvas.ForceUpdateCanvases();
				RectTransform parent_trans = rewardTiersPanel.gameObject.transform as RectTransform;
				Vector2 localpos = rewardTiersScrollRect.transform.InverseTransformPoint(parent_trans.position)
					- rewardTiersScrollRect.transform.InverseTransformPoint(player_tier.position)
					- (Vector3)player_tier.sizeDelta/2.0f;
				parent_trans.anchoredPosition = new Vector2(localpos.x, parent_trans.anchoredPosition.y);
				Canvas.ForceUpdateCanvases();
			}
		}

		// Runs after the state-specific work on any transition out of Inactive.
		if(change.From == "Inactive")
		{
			SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OpenArena");
		}
	}

	/// <summary>
	/// Cached by SelectOpponent and read when entering Battle.
	/// </summary>
	private Player opponentPlayer;
	private List<Archetype> opponentArchetypes;

	/// <summary>
	/// Called from an opponent's battle button after that button sends ChooseTeam; it also sets
	/// Arena's Opponent and the selected opponent display.
	/// </summary>
	public void SelectOpponent(ArenaOpponentUI opponent_ui)
	{
		SingletonConfig<Arena>.Instance.Opponent = opponent_ui.Opponent;

		opponentPlayer = opponent_ui.Opponent.player;
		opponentArchetypes = opponent_ui.Archetypes;

		selectedOpponent.Opponent = opponent_ui.Opponent;
	}

	/// <summary>
	/// Checks run in order: week exists, enough heroes owned, every slot filled, stamina above 0; a
	/// failed check shows a message or the keys offer and sends no event.
	/// </summary>
	private void Battle()
	{
		if(SingletonConfig<Arena>.Instance.CurrentWeek == null)
		{
			Debug.LogError("No current week setup!!");
			return;
		}

		// Check team size
		if(Singleton<Session>.Instance.Player.Archetypes.Count < SingletonConfig<Arena>.Instance.CurrentWeek.teamSize)
		{
			string text = string.Format("ARENA_NOT_ENOUGH_HEROES".Localise(), SingletonConfig<Arena>.Instance.CurrentWeek.teamSize, Singleton<Session>.Instance.Player.Archetypes.Count);
			Singleton<MessageBoxManager>.Instance.Enqueue(
				text,
				can_dismiss: true,
				desired_buttons: new List<MessageBox.ButtonData> {
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				}
			);
			return;
		}

		// Check all slots are assigned ready for battle
		if(!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(
				"DC_TEAM_INCOMPLETE".Localise(),
				can_dismiss: true,
				desired_buttons: new List<MessageBox.ButtonData> {
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				}
			);
			return;
		}

		// Check we have enough stamina
		if(SingletonConfig<Arena>.Instance.Stamina <= 0)
		{
			SingletonConfig<Globals>.Instance.OpenArenaKeysOffer(true);
			return;
		}

		_SM.SendEvent("EnterBattle");
	}

	/// <summary>
	/// The only condition is a complete team in the team order window.
	/// </summary>
	private bool CanAutoBattle()
	{
		if(!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
		{
			return false;
		}

		return true;
	}

	public bool IsAutoBattle()
	{
		return CanAutoBattle() && WantsToAutoBattle;
	}

	/// <summary>
	/// Toggles only when allowed; otherwise a dismissable message explains why, preferring the
	/// incomplete-team text whenever the team is incomplete.
	/// </summary>
	public void OnTapAutoBattle()
	{
		if(CanAutoBattle())
		{
			WantsToAutoBattle = !WantsToAutoBattle;
			autoBattleOnOffText.text = WantsToAutoBattle ? "CAMPAIGN_AUTO_PLAY_ON".Localise() : "CAMPAIGN_AUTO_PLAY_OFF".Localise();
			autoBattleOnOffImage.sprite = WantsToAutoBattle ? autoBattleOnSprite : autoBattleOffSprite;
		}
		else
		{
			string text = "DC_AUTO_BATTLE_LOCKED".Localise();
			if(!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
			{
				text = "DC_TEAM_INCOMPLETE".Localise();
			}

			Singleton<MessageBoxManager>.Instance.Enqueue(
				text,
				can_dismiss: true,
				desired_buttons: new List<MessageBox.ButtonData> {
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				}
			);
		}
	}
		
	/// <summary>
	/// Zooms the leaderboard to the player's rank right after sending the event.
	/// </summary>
	void ShowLeaderboard()
	{
		_SM.SendEvent("ShowLeaderboard");
		leaderboard.ZoomToMyRank();
	}

	/// <summary>
	/// Opponents are read before the week check; with none available, a message is queued and Back
	/// leaves the selection panel.
	/// </summary>
	void RefreshOpponents()
	{
		List<Matchmaking.Opponent> opponents = SingletonConfig<Arena>.Instance.GetCurrentOpponents();

		if(SingletonConfig<Arena>.Instance.CurrentWeek == null)
		{
			Debug.LogError("No current week setup!!");
			return;
		}

		if(opponents == null || opponents.Count == 0)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(
				"MATCHMAKING_NO_MATCH".Localise(),
				can_dismiss: true,
				desired_buttons: new List<MessageBox.ButtonData> {
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				}
			);

			// Just go back to the main arena panel
			_SM.SendEvent("Back");
			return;
		}

		foreach(Transform t in opponentList.transform)
		{
			Destroy(t.gameObject);
		}

		// Only the first three entries are examined, and any with fewer archetypes than teamSize
		// is skipped: with teamSize 3 and a second entry of 2 heroes, only entries 1 and 3 appear,
		// and later entries are not used to fill the gap.
		for(int i = 0; i < 3 && i < opponents.Count; i++)
		{
			Matchmaking.Opponent opponent = opponents[i];

			if(opponent.player.Archetypes.Count < SingletonConfig<Arena>.Instance.CurrentWeek.teamSize)
			{
				continue;
			}

			var instance = Instantiate(opponentPrefab);
			instance.GetComponent<ArenaOpponentUI>().Opponent = opponent;
			instance.transform.SetParent(opponentList.transform, false);
			// instance is declared inside the loop body, so each button's closure selects its own
			// opponent.
			instance.GetComponent<ArenaOpponentUI>().battleButton.onClick.AddListener(
				() =>
				{
					_SM.SendEvent("ChooseTeam");
					SelectOpponent(instance.GetComponent<ArenaOpponentUI>());
				}
			);
		}

		// Reached only when opponents were listed, enabling the cost refresh in Update.
		opponentsRefreshed = true;
	}

	void SaveDefensiveTeam()
	{
		if(Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
		{
			SingletonConfig<Arena>.Instance.SaveDefensiveTeam();
		}
	}

	/// <summary>
	/// With a season and week the results screen continues; otherwise the arena is deactivated.
	/// Rewards are then shown only if the last season had the player in season and the arena
	/// category has rewards.
	/// </summary>
	void ClaimSeasonRewards()
	{
		if(SingletonConfig<Arena>.Instance.CurrentSeasonId != null && SingletonConfig<Arena>.Instance.CurrentWeek != null)
		{
			_SM.SendEvent("Continue");
		}
		else
		{
			Deactivate();
		}

		// Display rewards
		Dictionary<Reward.RewardType, int> rewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(new List<string> { Arena.rewardCategory });
		if(!SingletonConfig<Arena>.Instance.LastSeasonInfo.inSeason || rewards.Count == 0)
		{
			return;
		}

		// Canvas fallback order: front-end canvas, then the game's main canvas, then any canvas
		// found in the scene.
		Canvas canvas = null;

		if(Singleton<FrontEnd>.Instance)
		{
			canvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
		}
		else if(Game.Instance)
		{
			canvas = Game.Instance.MainCanvas;
		}
		else
		{
			canvas = GameObject.FindObjectOfType<Canvas>();
		}

		if(canvas)
		{
			GameObject rewards_ui_go = GameObject.Instantiate(rewardsPopUpPrefab);
			RewardsReceivedUI ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
			if(ui)
			{
				ui.transform.SetParent(canvas.transform, false);
				ui.GenerateUI(Arena.rewardCategory);
				ui.SetupDismissButtons(() => { Destroy(rewards_ui_go); });
			}
		}
		// Clears the arena reward category once the popup is set up, even when no canvas was
		// found; the early return above skips the clear.
		Singleton<ReceivedRewardsManager>.Instance.Clear(Arena.rewardCategory);
	}

	/// <summary>
	/// With teamSize 3 and 2 owned heroes, the message formats 3 and 2 and no event is sent.
	/// </summary>
	void CheckTeamSizeAndSendEvent(string event_str)
	{
		if(SingletonConfig<Arena>.Instance.CurrentWeek == null)
		{
			Debug.LogError("No current week setup!!");
			return;
		}

		if(Singleton<Session>.Instance.Player.Archetypes.Count >= SingletonConfig<Arena>.Instance.CurrentWeek.teamSize)
		{
			_SM.SendEvent(event_str);
		}
		else
		{
			string text = string.Format("ARENA_NOT_ENOUGH_HEROES".Localise(), SingletonConfig<Arena>.Instance.CurrentWeek.teamSize, Singleton<Session>.Instance.Player.Archetypes.Count);
			Singleton<MessageBoxManager>.Instance.Enqueue(
				text,
				can_dismiss: true,
				desired_buttons: new List<MessageBox.ButtonData> {
					new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
				}
			);
		}
	}

	void ShowTeamInfo()
	{
		CheckTeamSizeAndSendEvent("ShowTeamInfo");
	}

	void GetArenaOpponents()
	{
		CheckTeamSizeAndSendEvent("Matchmaking");
	}

	/// <summary>
	/// Gems use the gems icon and any other currency the gold icon; the cost turns red when funds
	/// fall short, e.g. cost 50 with 30 gold.
	/// </summary>
	void SetUpRefreshCost()
	{
		Arena.RefreshCost rf = SingletonConfig<Arena>.Instance.GetCurrentRefreshCost();
		if(rf == null)
		{
			Debug.LogError("No refresh cost defined for " + SingletonConfig<Arena>.Instance.NumEnemyRefreshes);
			return;
		}

		Reward.RewardType reward_type = (rf.currency == Globals.ECurrency.Gems) ? Reward.RewardType.Gems : Reward.RewardType.Gold;
		currencyIcon.sprite = SingletonConfig<Globals>.Instance.rewardSmallIcons[(int)reward_type];

		int num_currency = 0;
		// A currency other than gold or gems leaves num_currency at 0, so any positive cost shows
		// red.
		switch(rf.currency)
		{
		case Globals.ECurrency.Gold: num_currency = Singleton<Session>.Instance.Player.Gold; break;
		case Globals.ECurrency.Gems: num_currency = Singleton<Session>.Instance.Player.Gems; break;
		}

		if(num_currency < rf.cost)
		{
			refreshCost.text = string.Format("<color=#ff0000>{0}</color>", rf.cost);
		}
		else
		{
			refreshCost.text = string.Format("{0}", rf.cost);
		}
	}

	/// <summary>
	/// Set by RefreshOpponents and cleared by RefreshEnemies; gates SetUpRefreshCost in Update.
	/// </summary>
	bool opponentsRefreshed = false;
	void RefreshEnemies()
	{
		// Cleared first so Update stops refreshing the cost until new opponents are listed.
		opponentsRefreshed = false;

		Arena.RefreshCost rf = SingletonConfig<Arena>.Instance.GetCurrentRefreshCost();
		if(rf == null)
		{
			Debug.LogError("No refresh cost defined for " + SingletonConfig<Arena>.Instance.NumEnemyRefreshes);
			return;
		}

		bool success = true;
		string error_message = string.Empty;
		Action shop_action = null;

		// A currency other than gold or gems leaves success true and goes straight to the refresh.
		switch(rf.currency)
		{
		case Globals.ECurrency.Gold:
			if(Singleton<Session>.Instance.Player.Gold < rf.cost)
			{
				success = false;
				error_message = "NOT_ENOUGH_GOLD_USE_CONVERSION".Localise();
				shop_action = () => { SingletonConfig<GoldConversion>.Instance.Open(); };
			}
			break;
		case Globals.ECurrency.Gems:
			if(Singleton<Session>.Instance.Player.Gems < rf.cost)
			{
				success = false;
				error_message = "NOT_ENOUGH_GEMS_USE_SHOP".Localise();
				shop_action = () => { SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "crafting"); };
			}
			break;
		}

		// The message cannot be dismissed; Yes opens gold conversion or the gems shop, matching
		// the currency that fell short.
		if(!success)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(error_message, can_dismiss: false,
				desired_buttons: new List<MessageBox.ButtonData> {
					new MessageBox.ButtonDataAction("FE_YES".Localise(), (o) => { shop_action.Invoke(); }),
					new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel),
				}
			);
		}
		else
		{
			// Nested callbacks: after Arena's refresh, matchmaking runs, and its result is stored
			// before the opponent list is rebuilt.
			SingletonConfig<Arena>.Instance.RefreshEnemies(() =>
				{
					Matchmaking.Instance.FindMatches(() =>
					{
						SingletonConfig<Arena>.Instance.SetCurrentOpponents(Matchmaking.Instance.Opponents);
						RefreshOpponents();
					});
				});
		}
	}
}
