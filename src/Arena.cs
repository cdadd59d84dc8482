/*
 * Keeps the client's copy of the player's arena state and drives the arena's server traffic. Pull
 * fetches the arena record over HTTP and replaces the private ArenaPersistence object as a whole,
 * along with the week, season and countdown values. Most getters read from that object and return
 * defaults until the first pull. A RealtimeManager added in Start ticks the countdowns down, and a
 * timer that runs out calls Pull again to resync with the server. Battle, chest, refresh and team
 * actions send CommandManager packets whose validate callbacks patch the local state and grant
 * rewards, while tier, season-tier and power-score helpers compute values from the JSON-loaded
 * config fields.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AdvancedInspector;

/// <summary>
/// The [JsonProperty] fields hold the arena's configuration values; every other member is runtime
/// state filled by Pull, the leaderboard request and the command callbacks.
/// </summary>
public class Arena : SingletonConfig<Arena>
{
	/// <summary>
	/// Category passed to ReceivedRewardsManager and to reward grants for battle and season
	/// rewards; chest rewards use ArenaChest.rewardCategory instead.
	/// </summary>
	public static string rewardCategory = "arena";

	[JsonProperty]
	public string sceneName;
	/// <summary>
	/// IsUnlocked compares this with the player's fame level using &lt;=, so a fame level equal to
	/// this value already unlocks the arena.
	/// </summary>
	[JsonProperty]
	public int fameLevelRequired;
	/// <summary>
	/// Full cooldown length that GetArchetypeCooldownPercent divides the remaining seconds by; a
	/// value of zero makes that method return 0.
	/// </summary>
	[JsonProperty]
	public int archetypeCooldownTime;
	[JsonProperty]
	public int maxStaminaRefill;
	[JsonProperty]
	public int staminaRefillTime;
	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	public PVPDungeon dungeon;
	[JsonProperty, JsonConverter(typeof(ConfigResourceListConverter))]
	public List<ArenaRewardTier> arenaTiers;
	[JsonProperty, JsonConverter(typeof(ListToDictionaryConverter<ArenaChest.ChestType, int>)), Collection(typeof(ArenaChest.ChestType))]
	public List<int> chestVictoriesResetTime;
	[JsonProperty, JsonConverter(typeof(ListToDictionaryConverter<ArenaChest.ChestType, int>)), Collection(typeof(ArenaChest.ChestType))]
	public List<int> victoriesRequiredChest;
	[JsonProperty]
	public int shieldTime;
	[JsonProperty]
	public int heartbeatTime;
	/// <summary>
	/// EndBattle grants every entry here after each finished battle, win or loss, without notifying
	/// the server.
	/// </summary>
	[JsonProperty, JsonConverter(typeof(ConfigResourceListConverter))]
	public List<Reward> arenaRewards;
	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	public ArchetypeAbility cardOfTheWeekBuff;
	[JsonProperty]
	public int seasonEndCooldown;
	[JsonProperty, JsonConverter(typeof(ConfigResourceListConverter))]
	public List<ArenaSeasonTier> seasonTiers;
	/// <summary>
	/// GetCurrentRefreshCost sorts this list in place, descending by refreshNumber, each time it is
	/// called.
	/// </summary>
	[JsonProperty]
	public List<RefreshCost> enemyRefreshCosts;
	[JsonProperty]
	public int enemiesResetTime;
	[JsonProperty]
	public List<int> difficultyRanges;

	/// <summary>
	/// refreshNumber is the refresh count from which this cost applies; GetCurrentRefreshCost picks
	/// the highest threshold the player has reached.
	/// </summary>
	[System.Serializable]
	public class RefreshCost
	{
		[JsonProperty]
		public int refreshNumber;
		[JsonProperty]
		public int cost;
		[JsonProperty]
		public Globals.ECurrency currency;
	}

	/// <summary>
	/// Server-owned arena record, deserialized from the "persistence" object of the arena response.
	/// Pull replaces the whole instance each time, so a list taken from an earlier instance is no
	/// longer the one this class reads.
	/// </summary>
	private class ArenaPersistence
	{
		public int score;
		public int rank;
		public List<string> defensiveTeam;
		/// <summary>
		/// Remaining cooldown seconds per archetype id, ticked down locally between pulls by
		/// DecrementArchetypeCooldowns.
		/// </summary>
		public Dictionary<string, int> archetypeCooldowns;
		public Dictionary<ArenaChest.ChestType, int> arenaVictories;
		public int stamina;
		public int secondsToMoreStamina;
		/// <summary>
		/// readyToOpenChests counts unopened chests per type and loses its key when the count
		/// reaches zero; secondsToNextChests is ticked down locally until the next pull.
		/// </summary>
		public List<ArenaChest.ChestType> availableChests;
		public Dictionary<ArenaChest.ChestType, int> readyToOpenChests;
		public Dictionary<ArenaChest.ChestType, int> secondsToNextChests;
		public List<ArenaBattle> battles;
		public bool inSeason;
		public string playerEventId;
		public string lastSeasonRewardsClaimed;
		public string playerTitle;
		/// <summary>
		/// Number of refreshes used, which selects the refresh price in GetCurrentRefreshCost;
		/// RefreshEnemies overwrites it with the server's count.
		/// </summary>
		public int numEnemyRefreshes;
		public List<Matchmaking.Opponent> currentEnemies;
		public int totalArenaBattles;
		public int totalArenaWins;
	}

	/// <summary>
	/// Filled from the arena_get_season_results reply in GetArenaResults.
	/// </summary>
	public class LastSeasonParticipatedInfo
	{
		public int score;
		public int rank;
		public bool inSeason;
		public string seasonTier;
	}

	/// <summary>
	/// One row of the "players" array returned by the ranking request in GetLeaderboard.
	/// </summary>
	public class LeaderboardEntry
	{
		public string id;
		public string name;
		public float score;
		public int rank;
		public int fameLevel;
		public bool vipTime;
		public string playerTitle;
	}

	/// <summary>
	/// Per-opponent difficulty, parsed from each opponent's "difficulty" entry in
	/// DeserializeOpponents.
	/// </summary>
	public enum MatchDifficulty
	{
		Easy,
		Normal,
		Hard
	}

	public LastSeasonParticipatedInfo LastSeasonInfo { get; set; }

	/// <summary>
	/// The getters backed by persistence return defaults (0, -1, null or false) until the first
	/// Pull has finished.
	/// </summary>
	public int PlayerScore
	{
		get { return persistence == null ? 0 : persistence.score; }
	}

	public int PlayerRank
	{
		// -1 marks an unknown rank. GetSeasonTier adds one to the ranks it is given, so ranks
		// stored here are zero-based.
		get { return persistence == null ? -1 : persistence.rank; }
	}

	public ArenaRewardTier PlayerTier
	{
		get { return GetTier(PlayerScore); }
	}

	/// <summary>
	/// Null outside a season; otherwise the season tier that covers the player's rank among
	/// NumPlayersInSeason players.
	/// </summary>
	public ArenaSeasonTier PlayerSeasonTier
	{
		get
		{
			if (!PlayerInSeason)
			{
				return null;
			}

			return GetSeasonTier(PlayerRank);
		}
	}

	/// <summary>
	/// Points from the most recent EndBattle reply.
	/// </summary>
	public int PlayerScoreLastMatch { get; set; }

	public List<ArenaBattle> PlayerBattles
	{
		get { return persistence == null ? null : persistence.battles; }
	}

	public int Stamina
	{
		get { return persistence == null ? 0 : persistence.stamina; }
		set
		{
			if (persistence != null)
			{
				persistence.stamina = value;
			}
		}
	}

	public bool PlayerInSeason
	{
		get { return persistence == null ? false : persistence.inSeason; }
	}

	public string PlayerEventId
	{
		get { return persistence == null ? null : persistence.playerEventId; }
	}

	public int SecondsToMoreStamina
	{
		get { return persistence == null ? 0 : persistence.secondsToMoreStamina; }
	}

	/// <summary>
	/// Once persistence is loaded, type must be a key of the timer map, because the dictionary
	/// indexer throws for a missing key.
	/// </summary>
	public int GetSecondsToNextChest(ArenaChest.ChestType type)
	{
		if (persistence == null || persistence.secondsToNextChests == null)
		{
			return 0;
		}
		return persistence.secondsToNextChests[type];
	}

	public int TotalArenaBattles
	{
		get { return persistence == null ? 0 : persistence.totalArenaBattles; }
		set
		{
			if (persistence != null)
			{
				persistence.totalArenaBattles = value;
			}
		}
	}

	public int TotalArenaWins
	{
		get { return persistence == null ? 0 : persistence.totalArenaWins; }
		set
		{
			if (persistence != null)
			{
				persistence.totalArenaWins = value;
			}
		}
	}

	/// <summary>
	/// Rebuilt from the stored ids on each Pull; SaveDefensiveTeam clears and refills this same
	/// list, so it must be set before that call.
	/// </summary>
	public List<Archetype> DefensiveTeam
	{
		get;
		set;
	}

	/// <summary>
	/// Must be set before EndBattle or OnQuit, which both send its playerId.
	/// </summary>
	public Matchmaking.Opponent Opponent
	{
		get;
		set;
	}

	/// <summary>
	/// ArenaWeek component on a child GameObject; Pull replaces it only when the week id in the
	/// response changes.
	/// </summary>
	public ArenaWeek CurrentWeek
	{
		get;
		set;
	}

	public int CurrentWeekNumber
	{
		get;
		set;
	}

	public string CurrentSeasonId
	{
		get;
		set;
	}

	/// <summary>
	/// These countdowns are set from each Pull response and ticked down once per timer callback.
	/// </summary>
	public int SecondsToArenaCooldown
	{
		get;
		set;
	}

	public int SecondsToNextSeason
	{
		get;
		set;
	}

	public int SecondsToEndOfWeek
	{
		get;
		set;
	}

	public int NumPlayersInSeason
	{
		get;
		set;
	}

	/// <summary>
	/// Resolves the stored title id through the config resource manager; null when there is no data
	/// or no title.
	/// </summary>
	public ArenaSeasonTitle PlayerTitle
	{
		get
		{
			if (persistence != null && persistence.playerTitle != null)
			{
				return GetPlayerTitle(persistence.playerTitle);
			}

			return null;
		}
	}

	public int NumEnemyRefreshes { get { return persistence != null ? persistence.numEnemyRefreshes : 0; } }

	public List<Matchmaking.Opponent> GetCurrentOpponents()
	{
		if (persistence != null)
		{
			return persistence.currentEnemies;
		}
		return null;
	}

	/// <summary>
	/// Replaces the list reference in persistence; the next Pull overwrites it again from the
	/// server.
	/// </summary>
	public void SetCurrentOpponents(List<Matchmaking.Opponent> opponents)
	{
		if (persistence != null)
		{
			persistence.currentEnemies = opponents;
		}
	}

	/// <summary>
	/// Reset to false in Awake and at the end of EnterBattle.
	/// </summary>
	public bool Quit
	{
		get;
		set;
	}

	public List<LeaderboardEntry> LeaderboardEntries
	{
		get;
		set;
	}

	public int LeaderboardRankToShow
	{
		get;
		set;
	}

	public int LeaderboardScoreToShow
	{
		get;
		set;
	}

	/// <summary>
	/// -1 until GetLeaderboard reads the server's totalPlayers value.
	/// </summary>
	public int MaxKnownRank
	{
		get;
		set;
	}

	/// <summary>
	/// Null until the first Pull response. Most members check for this, but the chest, refresh and
	/// defensive-team helpers assume it is loaded.
	/// </summary>
	private ArenaPersistence persistence;

	protected override void Awake()
	{
		base.Awake();
		Quit = false;
	}

	/// <summary>
	/// Maps the stored ids to the session player's Archetype objects, keeping the stored order. An
	/// id with no match adds a null entry, because List.Find returns null when nothing matches.
	/// Requires persistence to be loaded.
	/// </summary>
	public List<Archetype> GetDefensiveTeam()
	{
		List<Archetype> teamArchetypes = new List<Archetype>();

		if (persistence.defensiveTeam != null)
		{
			foreach (string id in persistence.defensiveTeam)
			{
				teamArchetypes.Add(Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == id));
			}
		}
		return teamArchetypes;
	}

	/// <summary>
	/// Each registered callback receives the elapsed seconds; a countdown that reaches zero
	/// triggers Pull to fetch fresh values.
	/// </summary>
	private void Start()
	{
		// Setup tick timer
		RealtimeManager realtimeManager = gameObject.AddComponent<RealtimeManager>();
		realtimeManager.Add(DecrementSecondsToMoreStamina);
		realtimeManager.Add(DecrementSecondsToNextChests);
		realtimeManager.Add(DecrementArchetypeCooldowns);
		realtimeManager.Add(DecrementSecondsToArenaCooldown);
		realtimeManager.Add(DecrementSecondsToNextSeason);
		realtimeManager.Add(DecrementSecondsToEndOfWeek);
		// MaxKnownRank of -1 means no leaderboard has been read yet; week, season and last-season
		// info stay null until Pull or GetArenaResults fill them.
		MaxKnownRank = -1;
		CurrentWeek = null;
		CurrentSeasonId = null;
		LastSeasonInfo = null;
	}

	/// <summary>
	/// -1 means no stamina refill is pending, so nothing ticks. Once the count reaches zero it
	/// requests a silent Pull (a null callback, so no overlay), but only while the front end
	/// exists; the server then supplies the new stamina and timer.
	/// </summary>
	private void DecrementSecondsToMoreStamina(int seconds)
	{
		if (persistence == null || persistence.secondsToMoreStamina == -1)
		{
			return;
		}

		persistence.secondsToMoreStamina -= seconds;

		if (persistence.secondsToMoreStamina <= 0)
		{
			if (FrontEnd.Instance != null)
			{
				Pull(null);
			}
		}
	}

	private void DecrementSecondsToNextChests(int seconds)
	{
		if (persistence == null)
		{
			return;
		}

		// Stops at the first chest whose timer reaches zero and requests a Pull, which replaces
		// every chest timer with server values.
		bool foundEmptyChest = false;
		// The keys are copied first because writing a dictionary value while enumerating its Keys
		// collection throws.
		List<ArenaChest.ChestType> keys = new List<ArenaChest.ChestType>(persistence.secondsToNextChests.Keys);
		foreach (ArenaChest.ChestType key in keys)
		{
			persistence.secondsToNextChests[key] -= seconds;

			if (persistence.secondsToNextChests[key] <= 0)
			{
				foundEmptyChest = true;
				break;
			}
		}
		if (foundEmptyChest)
		{
			if (FrontEnd.Instance != null)
			{
				Pull(null);
			}
		}
	}

	private void DecrementArchetypeCooldowns(int seconds)
	{
		if (persistence == null || persistence.archetypeCooldowns == null)
		{
			return;
		}
		bool didSomeoneGetTired = false;
		// The keys are copied for the same reason as in the chest timers: values are written
		// during the loop.
		List<string> keys = new List<string>(persistence.archetypeCooldowns.Keys);
		foreach (string key in keys)
		{
			// Only positive cooldowns tick, so an archetype already at zero stays there; any
			// cooldown crossing zero on this tick leads to a single Pull after the loop.
			if (persistence.archetypeCooldowns[key] > 0)
			{
				persistence.archetypeCooldowns[key] -= seconds;
				
				if (persistence.archetypeCooldowns[key] <= 0)
				{
					didSomeoneGetTired = true;
				}
			}
		}

		if (didSomeoneGetTired)
		{
			if (FrontEnd.Instance != null)
			{
				Pull(null);
			}
		}
	}

	/// <summary>
	/// A non-positive value means no countdown is running. When it runs out, an open ArenaUI is
	/// deactivated and then Pull resyncs.
	/// </summary>
	private void DecrementSecondsToArenaCooldown(int seconds)
	{
		if (SecondsToArenaCooldown <= 0)
		{
			return;
		}

		SecondsToArenaCooldown -= seconds;

		if (SecondsToArenaCooldown <= 0)
		{
			if (FrontEnd.Instance != null)
			{
				if (ArenaUI.Instance && ArenaUI.Instance.IsOpen())
				{
					ArenaUI.Instance.Deactivate();
				}
				Pull(null);
			}
		}
	}

	private void DecrementSecondsToNextSeason(int seconds)
	{
		if (SecondsToNextSeason <= 0)
		{
			return;
		}

		SecondsToNextSeason -= seconds;

		if(SecondsToNextSeason <= 0)
		{
			if (FrontEnd.Instance != null)
			{
				Pull(null);
			}
		}
	}

	/// <summary>
	/// Unlike the other countdowns, zero still ticks: for example 0 minus a 1-second tick gives -1,
	/// which fires the Pull, and later ticks are skipped until Pull sets a new value.
	/// </summary>
	private void DecrementSecondsToEndOfWeek(int seconds)
	{
		if (SecondsToEndOfWeek < 0)
		{
			return;
		}

		SecondsToEndOfWeek -= seconds;

		if (SecondsToEndOfWeek <= 0)
		{
			if (FrontEnd.Instance != null)
			{
				// After the resync, an open arena UI in the MainInfo state refreshes its weekly
				// rules in place; in any other state it closes the rules info, queues the
				// new-rules message and returns to the main screen.
				Pull(() =>
				{
					if (ArenaUI.Instance && ArenaUI.Instance.IsOpen())
					{
						if (ArenaUI.Instance.SM.CurrentState == "MainInfo")
						{
							ArenaUI.Instance.RefreshWeeklyRules();
						}
						else
						{
							ArenaUI.Instance.CloseDownWeeklyRulesInfo();
							MessageBoxManager.Instance.Enqueue("ARENA_NEW_RULES_STARTED".Localise(),
								true,
								new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
							ArenaUI.Instance.GoBackToMain();
						}
					}
				});
			}
		}
	}

	/// <summary>
	/// Rebuilds currentEnemies from the raw JSON array. Each opponent is added only after all of
	/// its keys are processed. A "player" entry clones the Matchmaking player prefab under this
	/// object and waits for Player.Deserialize before going on. Keys not listed in the switch are
	/// ignored.
	/// </summary>
	private IEnumerator DeserializeOpponents(string opponents_str)
	{
		List<Dictionary<string, object>> opponents = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(opponents_str);

		// The list is replaced up front, so readers see it fill gradually while the coroutine
		// waits on player loads.
		persistence.currentEnemies = new List<Matchmaking.Opponent>();
		foreach (Dictionary<string, object> op in opponents)
		{
			Matchmaking.Opponent opponent = new Matchmaking.Opponent();

			foreach (KeyValuePair<string, object> entry in op)
			{
				switch (entry.Key)
				{
					case "difficulty":
						opponent.difficulty = JsonConvert.DeserializeObject<MatchDifficulty>(entry.Value.ToString());
						break;
					case "playerId":
						opponent.playerId = entry.Value.ToString();
						break;
					case "player":
						GameObject go = GameObject.Instantiate(Matchmaking.Instance.playerPrefab.gameObject) as GameObject;
						go.transform.SetParent(transform);
						yield return StartCoroutine(go.GetComponent<Player>().Deserialize(JsonConvert.SerializeObject(entry.Value), false));
						opponent.player = go.GetComponent<Player>();
						break;
					case "opponentScore":
						opponent.opponentScore = System.Convert.ToInt32(entry.Value.ToString());
						break;
					case "winScore":
						opponent.winScore = System.Convert.ToInt32(entry.Value.ToString());
						break;
					case "loseScore":
						opponent.loseScore = System.Convert.ToInt32(entry.Value.ToString());
						break;
					case "playerTitle":
						opponent.playerTitle = entry.Value.ToString();
						break;
				}
			}
			persistence.currentEnemies.Add(opponent);
		}
	}

	/// <summary>
	/// A non-null on_pulled shows the connecting overlay for the round trip and runs after the
	/// state is applied; null gives a silent background refresh, as the countdown callbacks use.
	/// </summary>
	public void Pull(Action on_pulled)
	{
		if (on_pulled != null)
		{
			ConnectingUI.Instance.Push();
		}
		
		string arenaUri = string.Format("v1/player/arena?player={0}&sessionKey={1}",
				Session.Instance.PlayerId, Session.Instance.SessionKey);
		HTTPRequest arenaRequest = new HTTPRequest(
			new Uri(Session.Instance.GetUri(arenaUri)),
			HTTPMethods.Get, (request, response) =>
		{
			if (on_pulled != null)
			{
				ConnectingUI.Instance.Pop();
			}

			Debug.Log(response.DataAsText);
			Dictionary<string, object> unpackedResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
			// Replaces the whole persistence object, discarding locally ticked timers and local
			// edits such as score, title and refresh count.
			persistence = JsonConvert.DeserializeObject<ArenaPersistence>(unpackedResponse["persistence"].ToString());
			DefensiveTeam = GetDefensiveTeam();
			
			// Started but not awaited, so on_pulled below can run before every opponent's Player
			// has been deserialized.
			StartCoroutine(DeserializeOpponents(unpackedResponse["currentEnemies"].ToString()));

			if (unpackedResponse.ContainsKey("currentWeek"))
			{
				JObject weekJson = unpackedResponse["currentWeek"] as JObject;
				// Rebuilt only when the week id changes; the old week's GameObject is destroyed
				// before the new child object loads the week config.
				if (CurrentWeek == null || CurrentWeek.Id != weekJson["id"].ToString())
				{
					if (CurrentWeek != null)
					{
						GameObject.Destroy(CurrentWeek.gameObject);
					}
					GameObject weekObject = new GameObject();
					weekObject.transform.SetParent(transform);
					CurrentWeek = weekObject.AddComponent<ArenaWeek>();
					CurrentWeek.LoadConfig(unpackedResponse["currentWeek"].ToString());
				}
			}
			else
			{
				CurrentWeek = null;
			}

			// -1 and null record that the server sent no week number or season; ShowUI treats a
			// null season as the arena being closed.
			if (unpackedResponse.ContainsKey("currentWeekNumber"))
			{
				CurrentWeekNumber = Convert.ToInt32(unpackedResponse["currentWeekNumber"].ToString());
			}
			else
			{
				CurrentWeekNumber = -1;
			}

			if (unpackedResponse.ContainsKey("currentSeasonId"))
			{
				CurrentSeasonId = unpackedResponse["currentSeasonId"].ToString();
			}
			else
			{
				CurrentSeasonId = null;
			}

			// These three keys are read without a ContainsKey check, so the response must contain
			// them.
			SecondsToArenaCooldown = Convert.ToInt32(unpackedResponse["secondsToArenaCooldown"].ToString());
			SecondsToNextSeason = Convert.ToInt32(unpackedResponse["secondsToNextSeason"].ToString());
			SecondsToEndOfWeek = Convert.ToInt32(unpackedResponse["secondsToEndOfWeek"].ToString());

			if (unpackedResponse.ContainsKey("numPlayersInSeason"))
			{
				NumPlayersInSeason = Convert.ToInt32(unpackedResponse["numPlayersInSeason"]);
			}
			else
			{
				NumPlayersInSeason = 0;
			}

			// Shows the badge of the tier that matches the freshly loaded score in the map header,
			// when both exist.
			if (PlayerTier != null && MapHeaderUI.Instance != null)
			{
				MapHeaderUI.Instance.fameIcon.sprite = PlayerTier.tierBadge;
			}
			
			if (on_pulled != null)
			{
				on_pulled();
			}
		});

		HTTPRequestManager.Instance.AddRequest(arenaRequest);
	}

	public bool IsUnlocked()
	{
		return fameLevelRequired <= Singleton<Session>.Instance.Player.FameLevel;
	}

	/// <summary>
	/// The checks run in order: fame lock, cheater lock, then a Pull with overlay whose callback
	/// picks exactly one outcome.
	/// </summary>
	public void ShowUI()
	{
		if (!IsUnlocked())
		{
			// The level shown in the message is fameLevelRequired + 1.
			MessageBoxManager.Instance.Enqueue(
				string.Format("The King's Arena\n\nUnlocks at Fame level {0}".Localise("ARENA_FAME_LOCK"), (fameLevelRequired + 1)),
				true,
				new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
		}
		else if (Singleton<Session>.Instance.Player.Cheater)
		{
			MessageBoxManager.Instance.Enqueue(
				"SERVER_CHEATER_ARENA_LOCKED".Localise(),
				true,
				new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
		}
		else
		{
			Pull(() =>
			{
				// Unclaimed results come first: the player has an event id that differs from the
				// current season (or there is no current season) and whose rewards have not been
				// claimed. For example, playerEventId A, CurrentSeasonId B and
				// lastSeasonRewardsClaimed A skips this branch.
				if (persistence.playerEventId != null && (CurrentSeasonId == null || persistence.playerEventId != CurrentSeasonId)
					&& persistence.playerEventId != persistence.lastSeasonRewardsClaimed)
				{
					GetArenaResults(() =>
					{
						ArenaUI.Instance.SM.SendEvent("ShowSeasonResults");
					});
				}
				else if (persistence == null || CurrentSeasonId == null)
				{
					MessageBoxManager.Instance.Enqueue(
					"The Arena is currently closed".Localise("ARENA_CLOSED"),
					true,
					new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
				}
				else if (SecondsToArenaCooldown <= 0)
				{
					// A season is present but its cooldown has run out, so a points-counting
					// message is shown instead of opening the UI.
					MessageBoxManager.Instance.Enqueue(
						"ARENA_PREVIOUS_TOURNAMENT_ENDED".Localise() + "\n\n" + "ARENA_COUNTING_POINTS".Localise(),
						true,
						new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
				}
				else
				{
					ArenaUI.Instance.SM.SendEvent("Activate");
				}
			});
		}
	}

	/// <summary>
	/// Asks the server for the last season's results; on success it records LastSeasonInfo, grants
	/// the reward ids, stores any earned title and then calls action.
	/// </summary>
	public void GetArenaResults(System.Action action = null)
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "arena_get_season_results";
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate (object response)
		{
			Debug.Log("Server  response: " + response);

			JArray pktResp = response as JArray;
			JObject serverResponse = pktResp[0]["resp"] as JObject;
			bool success = (bool)serverResponse["success"];
			if (success)
			{
				// Clears the arena category before this season's rewards are added to it.
				Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);

				LastSeasonInfo = JsonConvert.DeserializeObject<LastSeasonParticipatedInfo>(serverResponse["lastSeasonParticipatedInfo"].ToString());

				List<string> rewards = JsonConvert.DeserializeObject<List<string>>(serverResponse["rewards"].ToString());				
				if(rewards != null && rewards.Count > 0)
				{
					foreach(string rewardId in rewards)
					{
						// Reward ids with no matching RewardContainer resource are skipped.
						RewardContainer card = SingletonConfig<ConfigResourceManager>.Instance.GetResource<RewardContainer>(rewardId);
						if(card)
						{
							card.GiveReward(rewardCategory);
						}
					}
				}

				// An empty title string means no title was earned; otherwise the title is stored
				// locally and queued as a title reward.
				string playerTitle = serverResponse["playerTitle"].ToString();
				if(!playerTitle.Equals(string.Empty))
				{
					persistence.playerTitle = playerTitle;
					Singleton<ReceivedRewardsManager>.Instance.AddArenaSeasonTitleReward(rewardCategory, GetPlayerTitle(playerTitle));
				}
				
				if(action != null)
				{
					action();
				}
			}

			// validate returns true whether or not success was reported; on failure action is not
			// called.
			return true;
		};
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// The local DefensiveTeam is replaced from the team order window right away; the server reply
	/// only decides whether action runs or an error is logged.
	/// </summary>
	public void SaveDefensiveTeam(System.Action action = null)
	{
		DefensiveTeam.Clear();
		foreach (TeamOrderWindow.TeamMember member in FrontEnd.Instance.teamOrderWindow.SelectedTeam)
		{
			DefensiveTeam.Add(member.Archetype);
		}
		List<string> archetypes = new List<string>();
		foreach (Archetype a in DefensiveTeam)
		{
			archetypes.Add(a.Id);
		}

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "update_arena_defensive_team";
		command.args.Add("team", archetypes);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate (object response)
		{
			Debug.Log("Server  response: " + response);

			JArray pktResp = response as JArray;
			JObject serverResponse = pktResp[0]["resp"] as JObject;
			bool success = (bool)serverResponse["success"];
			if (success)
			{
				if(action != null)
				{
					action();
				}
			}
			else
			{
				Debug.LogError("Couldn't save defensive team!!");
			}

			return true;
		};

		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// Queues arena_enter with the selected archetype ids, then configures DungeonFlow and starts
	/// the dungeon without waiting for the server reply.
	/// </summary>
	public void EnterBattle()
	{
		// Send server command to enter the battle for bookkeeping.
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "arena_enter";
		List<string> archetypes = new List<string>();
		foreach (TeamOrderWindow.TeamMember member in FrontEnd.Instance.teamOrderWindow.SelectedTeam)
		{
			archetypes.Add(member.Archetype.Id);
		}
		command.args.Add("archetypes", archetypes);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate (object command_response)
		{
			Debug.Log("Server  response: " + command_response);

			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);

		// Load up the scene.
		DungeonFlow.Instance.SceneName = sceneName;
		DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Arena;
		DungeonFlow.Instance.Dungeon = dungeon;
		DungeonFlow.Instance.PlayerTeam.Initialise(2);

		// The auto-battle setting from ArenaUI is applied to every team member.
		bool normalpitdefault = ArenaUI.Instance.IsAutoBattle();
		// Add the team members.
		foreach (TeamOrderWindow.TeamMember member in FrontEnd.Instance.teamOrderWindow.SelectedTeam)
		{
			DungeonFlow.Instance.PlayerTeam.AddTeamMember(member.Archetype, normalpitdefault);
			BragManager.Instance.OnArchetypeChosen(member.Archetype);
		}
		FrontEnd.Instance.StartDungeonCrawl();

		DungeonFlow.Instance.StartDungeon(0);

		Quit = false;
	}

	/// <summary>
	/// Reports the result with both teams' ids and power scores; the player's team is scored on
	/// attack decks and the opponent's on defence decks. The overlay pushed after queuing is popped
	/// by the reply, which then calls action without a null check, so callers must pass one.
	/// </summary>
	public void EndBattle(bool win, System.Action action)
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "arena_battle_end";

		List<string> archetypes_player_server = new List<string>();
		DungeonFlow.Instance.PlayerTeam.Members.ForEach(x => { archetypes_player_server.Add(x.Archetype.Id); });
		command.args.Add("player_archetypes", archetypes_player_server);

		List<string> archetypes_opponent_server = new List<string>();
		DungeonFlow.Instance.OpponentTeam.Members.ForEach(x => { archetypes_opponent_server.Add(x.Archetype.Id); });
		command.args.Add("opponent_archetypes", archetypes_opponent_server);

		List<Archetype> archetypes_player = new List<Archetype>();
		DungeonFlow.Instance.PlayerTeam.Members.ForEach(x => { archetypes_player.Add(x.Archetype); });
		command.args.Add("attacker_power_score", GetPowerScore(archetypes_player, true));

		List<Archetype> archetypes_opponent = new List<Archetype>();
		DungeonFlow.Instance.OpponentTeam.Members.ForEach(x => { archetypes_opponent.Add(x.Archetype); });
		command.args.Add("opponent_power_score", GetPowerScore(archetypes_opponent, false));

		command.args.Add("opponent",Opponent.playerId);
		command.args.Add("win", win);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate (object response)
		{
			Debug.Log("Server  response: " + response);

			JArray pktResp = response as JArray;
			JObject serverResponse = pktResp[0]["resp"] as JObject;
			// The server's points are added to the local score: for example score 1200 and points
			// 25 give 1225, and 25 is kept as PlayerScoreLastMatch and filed as ArenaTrophies.
			int points = (int)serverResponse["points"];
			persistence.score += points;
			PlayerScoreLastMatch = points;

			foreach (Reward arenaReward in arenaRewards)
			{
				arenaReward.GiveRewardWithoutNotifyingServer(rewardCategory);
			}
			Singleton<ReceivedRewardsManager>.Instance.AddReward(rewardCategory, Reward.RewardType.ArenaTrophies, points);

			if (win)
				QuestManager.Instance.OnPitVictory();
			else
				QuestManager.Instance.OnPitDefeat();

			ConnectingUI.Instance.Pop();

			action();

			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);
		ConnectingUI.Instance.Push();
	}

	public void OnWin(System.Action action)
	{
		EndBattle(true, action);
	}

	public void OnLose(System.Action action)
	{
		EndBattle(false, action);
	}

	/// <summary>
	/// Sends the same team payload as EndBattle but without a win flag; the reply is accepted and
	/// not read, so the local score and rewards stay as they are.
	/// </summary>
	public void OnQuit()
	{
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "arena_quit";

		List<string> archetypes_player_server = new List<string>();
		DungeonFlow.Instance.PlayerTeam.Members.ForEach(x => { archetypes_player_server.Add(x.Archetype.Id); });
		command.args.Add("player_archetypes", archetypes_player_server);

		List<string> archetypes_opponent_server = new List<string>();
		DungeonFlow.Instance.OpponentTeam.Members.ForEach(x => { archetypes_opponent_server.Add(x.Archetype.Id); });
		command.args.Add("opponent_archetypes", archetypes_opponent_server);

		List<Archetype> archetypes_player = new List<Archetype>();
		DungeonFlow.Instance.PlayerTeam.Members.ForEach(x => { archetypes_player.Add(x.Archetype); });
		command.args.Add("attacker_power_score", GetPowerScore(archetypes_player, true));

		List<Archetype> archetypes_opponent = new List<Archetype>();
		DungeonFlow.Instance.OpponentTeam.Members.ForEach(x => { archetypes_opponent.Add(x.Archetype); });
		command.args.Add("opponent_power_score", GetPowerScore(archetypes_opponent, false));

		command.args.Add("opponent", Opponent.playerId);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate (object response)
		{
			return true;
		};
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// Pushes the connecting overlay. GiveRewards pops it after the rewards are granted. When the
	/// server refuses the chest or no chest matches, the response handler pops it instead.
	/// </summary>
	public void OpenChest(ArenaChest.ChestType type, System.Action action = null)
	{
		ConnectingUI.Instance.Push();

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "open_arena_chest";
		command.args.Add("chest_type", type);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate (object response)
		{
			JArray pktResp = response as JArray;
			JObject serverResponse = pktResp[0]["resp"] as JObject;
			bool success = (bool)serverResponse["success"];
			if (success)
			{
				string rewardTierId = serverResponse["reward_tier_id"].ToString();
				List<ArenaChest.ArenaChestReward> arenaChestRewards = JsonConvert.DeserializeObject<List<ArenaChest.ArenaChestReward>>(serverResponse["rewards"].ToString());

				// Decrements the local ready count and removes the key at zero, so CanOpenChest
				// turns false once the last chest of that type is opened.
				if (persistence.readyToOpenChests.ContainsKey(type))
				{
					persistence.readyToOpenChests[type]--;
					if (persistence.readyToOpenChests[type] == 0)
					{
						persistence.readyToOpenChests.Remove(type);
					}
				}

				// The chest is looked up in the reward tier the server named, which can differ
				// from the tier of the player's current score.
				ArenaChest arenaChest = GetChest(type, rewardTierId);
				if (arenaChest)
				{
					StartCoroutine(GiveRewards(arenaChest, arenaChestRewards, action));
				}
				else
				{
					Debug.LogError("No " + type + " chest found for reward tier: " + rewardTierId);
					ConnectingUI.Instance.Pop();
				}
			}
			else
			{
				Debug.LogError("Couldn't open " + type + " chest: " + Id);
				ConnectingUI.Instance.Pop();
			}

			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	/// <summary>
	/// Matches each server reward to a chest item by container id and grants the rewards in
	/// sequence, waiting on on-demand card loads and random-set coroutines. Unmatched ids are
	/// logged and skipped. The overlay is popped once after the loop, before action runs.
	/// </summary>
	public IEnumerator GiveRewards(ArenaChest chest, List<ArenaChest.ArenaChestReward> rewards, System.Action action = null)
	{
		foreach (ArenaChest.ArenaChestReward reward in rewards)
		{
			int index = chest.chestItems.FindIndex(x => x.item.Id == reward.rewardContainerId);
			if (index >= 0)
			{
				RewardContainer rewardContainer = chest.chestItems[index].item;
				// Make a copy of the card persistences because GiveReward() modifies them.
				List<Card.CardPersistence> added_cards_persistences = new List<Card.CardPersistence>();
				foreach (Card.CardPersistence persistence in reward.addedCards)
				{
					added_cards_persistences.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(persistence)));
				}

				// Make sure on-demand fodder cards are loaded.
				if (rewardContainer.IsOnDemandCard() && !rewardContainer.onDemandCard.IsLoaded)
				{
					yield return rewardContainer.onDemandCard.Load(this);
				}

				// Award the reward.
				rewardContainer.quantity = reward.quantity;
				if (rewardContainer.IsRandomRewardSet())
				{
					yield return StartCoroutine(rewardContainer.GiveRandomReward(ArenaChest.rewardCategory, false, added_cards_persistences, reward.randomRewardId));
				}
				else
				{
					rewardContainer.GiveReward(ArenaChest.rewardCategory, false, added_cards_persistences, reward.randomRewardId);
				}
			}
			else
			{
				Debug.LogError("Couldn't find chest reward with id: " + reward);
			}
		}

		ConnectingUI.Instance.Pop();
		if (action != null)
		{
			action();
		}
	}

	public void GetLeaderboard(int count, bool relative_to_player = false, bool rank = true, int maxScore = 0, string seasonId = null, Action action = null)
	{
		if (ArenaUI.Instance == null)
		{
			Debug.LogError("ArenaUI is not instantiated!");
			return;
		}

		// A relative query applies only while the player is in the season.
		relative_to_player = relative_to_player && PlayerInSeason;

		// start is the rank or score to show next; a relative rank query sends -2 as start,
		// together with rootPlayer.
		int start = rank ? LeaderboardRankToShow : LeaderboardScoreToShow;
		if (relative_to_player && rank)
		{
			start = -2;
		}

		string ranking = string.Format("v1/ranking/getrange?player={0}&sessionKey={1}&start={2}&count={3}&rank={4}",
				Session.Instance.PlayerId, Session.Instance.SessionKey, start, count, rank);
		if (relative_to_player)
		{
			ranking += "&rootPlayer=" + Session.Instance.PlayerId;
		}
		// Score mode bounds the range with maxScore as end.
		if (!rank)
		{
			ranking += "&end=" + maxScore;
		}
		if (seasonId != null)
		{
			ranking += "&season=" + seasonId;
		}

		ranking += "&inSeasonOnly=" + true;

		HTTPRequest arenaRequest = new HTTPRequest(
			new Uri(Session.Instance.GetUri(ranking)),
			HTTPMethods.Get, (request, response) =>
		{
			Debug.Log("Server  response: " + response.DataAsText);

			Dictionary<string, object> unpackedResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
			
			// A relative query also refreshes the player's own rank and score from rootPlayerRank
			// and rootPlayerScore.
			if(relative_to_player)
			{
				persistence.rank = System.Convert.ToInt32(unpackedResponse["rootPlayerRank"].ToString());
				persistence.score = System.Convert.ToInt32(unpackedResponse["rootPlayerScore"].ToString());
			}
			// Stored even when the reply has no "players" list, in which case the entries are set
			// to null.
			MaxKnownRank = System.Convert.ToInt32(unpackedResponse["totalPlayers"].ToString());

			if (unpackedResponse.ContainsKey("players"))
			{
				LeaderboardEntries = JsonConvert.DeserializeObject<List<LeaderboardEntry>>(unpackedResponse["players"].ToString());
			}
			else
			{
				LeaderboardEntries = null;
			}

			if (action != null)
			{
				action();
			}
		});
		HTTPRequestManager.Instance.AddRequest(arenaRequest);
	}

	/// <summary>
	/// Returns 0 for archetypes with no recorded cooldown.
	/// </summary>
	public int GetArchetypeCooldown(Archetype a)
	{
		if (persistence == null)
		{
			return 0;
		}

		if (!persistence.archetypeCooldowns.ContainsKey(a.Id))
		{
			return 0;
		}

		return persistence.archetypeCooldowns[a.Id];
	}

	/// <summary>
	/// Fraction of the cooldown still remaining, for example 900 left of 3600 gives 0.25; returns 0
	/// when there is no data or archetypeCooldownTime is 0.
	/// </summary>
	public float GetArchetypeCooldownPercent(Archetype a)
	{
		if (persistence == null)
		{
			return 0;
		}

		if (!persistence.archetypeCooldowns.ContainsKey(a.Id))
		{
			return 0;
		}

		if (archetypeCooldownTime == 0)
		{
			return 0;
		}

		return ((float)persistence.archetypeCooldowns[a.Id] / (float)archetypeCooldownTime);
	}

	public ArenaRewardTier GetTier(int score)
	{
		int tierIndex = GetTierIndex(score);
		if (tierIndex >= 0)
		{
			return arenaTiers[tierIndex];
		}
		return null;
	}

	public ArenaRewardTier GetTier(string tierId)
	{
		int index = arenaTiers.FindIndex(x => x.Id == tierId);
		if (index >= 0)
		{
			return arenaTiers[index];
		}
		return null;
	}

	/// <summary>
	/// The first matching tier wins, and a tier with maxScore 0 is open-ended. With tiers 0–99,
	/// 100–299 and 300+ (max 0), score 150 gives 1, score 350 gives 2, and score -5 matches nothing
	/// and gives -1.
	/// </summary>
	public int GetTierIndex(int score)
	{
		for (int i = 0; i < arenaTiers.Count; i++)
		{
			if (arenaTiers[i].maxScore == 0 && (score >= arenaTiers[i].minScore))
			{
				return i;
			}

			if (arenaTiers[i].minScore <= score && score <= arenaTiers[i].maxScore)
			{
				return i;
			}
		}

		return -1;
	}

	/// <summary>
	/// Out-of-range indexes are clamped, so with three tiers index 7 reads tier 2 and index -1
	/// reads tier 0.
	/// </summary>
	public int GetScoreForTier(int tier_index, bool min)
	{
		if (tier_index < 0)
		{
			tier_index = 0;
		}
		else if (tier_index > arenaTiers.Count - 1)
		{
			tier_index = arenaTiers.Count - 1;
		}
		return min ? arenaTiers[tier_index].minScore : arenaTiers[tier_index].maxScore;
	}

	public int GetNumberOfTiers()
	{
		return arenaTiers.Count;
	}

	/// <summary>
	/// Position i in the tier's chests list becomes ChestType i, so that list follows the enum's
	/// order. The result is empty when no tier matches the score. Requires persistence to be
	/// loaded.
	/// </summary>
	public Dictionary<ArenaChest.ChestType, ArenaChest> GetCurrentChests()
	{
		Dictionary<ArenaChest.ChestType, ArenaChest> currentChests = new Dictionary<ArenaChest.ChestType, ArenaChest>();
		
		ArenaRewardTier currentTier = GetTier(persistence.score);
		if (currentTier != null)
		{
			for (int i = 0; i < currentTier.chests.Count; i++)
			{
				currentChests[(ArenaChest.ChestType)i] = currentTier.chests[i];
			}
		}

		return currentChests;
	}

	/// <summary>
	/// Indexes the tier's chests list by the enum's integer value, the same ordering
	/// GetCurrentChests relies on.
	/// </summary>
	public ArenaChest GetChest(ArenaChest.ChestType type, string rewardTier)
	{
		ArenaRewardTier tier = GetTier(rewardTier);
		if (tier != null)
		{
			return tier.chests[(int)type];
		}
		return null;
	}

	/// <summary>
	/// This method and the two after it read persistence directly and need a completed Pull;
	/// GetNumVictories throws if period has no entry.
	/// </summary>
	public bool ChestAvailable(ArenaChest.ChestType type)
	{
		return persistence.availableChests.Contains(type);
	}

	public bool CanOpenChest(ArenaChest.ChestType type)
	{
		return persistence.readyToOpenChests.ContainsKey(type);
	}

	public int GetNumVictories(ArenaChest.ChestType period)
	{
		return persistence.arenaVictories[period];
	}

	/// <summary>
	/// Sums health, average per-card damage and skill over the archetypes. For example, health 100
	/// and 150 gives 250/25 = 10, average damages 4 and 6 add 10, and skill 50 and 150 gives a
	/// bonus of 200/(2*100) = 1, so the score is (10 + 10) * (1 + 1) = 40.
	/// </summary>
	public int GetPowerScore(List<Archetype> archetypes, bool attackDeck)
	{
		if (archetypes == null || archetypes.Count == 0)
			return 0;

		float accumulated_health = 0f;
		float accumulated_avg_damage = 0f;
		float accumulated_skill = 0f;
		foreach (Archetype archetype in archetypes)
		{
			List<Card> deck = attackDeck ? archetype.AttackDeck : archetype.DefenceDeck;
			accumulated_health += archetype.Health;
			accumulated_skill += archetype.SkillLevel;
			float accumulated_deck_damage = 0f;
			foreach (Card card in deck)
			{
				int value = 0;
				int refund = 0;
				bool counted = false;
				card.GetValue(ref value, ref refund, ref counted);
				// Each card adds its value per charge notch; the sum is then averaged over the
				// deck.
				accumulated_deck_damage += value / card.GetChargeNotches();
			}
			accumulated_deck_damage /= (float)deck.Count;
			accumulated_avg_damage += accumulated_deck_damage;
		}
		accumulated_health /= 25.0f;
		float accumulated_quest_bonus = accumulated_skill / (float)(archetypes.Count * 100);
		float hp_factor = accumulated_health + accumulated_avg_damage;
		float score = hp_factor * (1 + accumulated_quest_bonus);
		// Rounds halves away from zero, so 40.5 becomes 41.
		return (int)System.Math.Round(score, System.MidpointRounding.AwayFromZero);
	}
	
	public bool IsValidGameMode(DungeonFlow.EGameMode gameMode)
	{
		return gameMode == DungeonFlow.EGameMode.Arena;
	}

	public ArenaSeasonTier GetSeasonTier(string id)
	{
		int index = seasonTiers.FindIndex(x => x.Id == id);
		if (index >= 0)
		{
			return seasonTiers[index];
		}
		return null;
	}

	/// <summary>
	/// The zero-based rank becomes one-based. Percentage tiers stack: with 200 players, a 10% tier
	/// covers ranks 1–20 and a following 25% tier covers 21–50, so zero-based rank 29 (rank 30)
	/// falls in the second tier. A percentage tier whose cut-off does not grow past the previous
	/// one adds no ranks of its own. Fixed tiers set their range directly, and any rank left
	/// unmatched falls to the last tier.
	/// </summary>
	public ArenaSeasonTier GetSeasonTier(int rank)
	{
		rank = rank + 1;

		int minRank = 0;
		int maxRank = 0;
		for (int i = 0; i < seasonTiers.Count; ++i)
		{
			var tier = seasonTiers[i];

			if (tier.isPercentage)
			{
				// Halves round away from zero, so 10% of 5 players gives 0.5, which rounds to 1.
				int currMaxRank = (int)Math.Round((tier.maxPercentage * NumPlayersInSeason) / 100.0f, System.MidpointRounding.AwayFromZero);
				if (currMaxRank > maxRank)
				{
					minRank = maxRank + 1;
					maxRank = currMaxRank;
				}
			}
			else
			{
				minRank = tier.minRank;
				maxRank = tier.maxRank;
			}

			if (minRank <= rank && rank <= maxRank)
			{
				return tier;
			}
		}

		// Default return value is lowest tier.
		return seasonTiers[seasonTiers.Count - 1];
	}

	public ArenaSeasonTitle GetPlayerTitle(string id)
	{
		if(id == null)
		{
			return null;
		}
		return SingletonConfig<ConfigResourceManager>.Instance.GetResource<ArenaSeasonTitle>(id);
	}

	/// <summary>
	/// Picks the highest refreshNumber the player has reached. With thresholds 0, 1 and 3 and two
	/// refreshes used, the sorted order is 3, 1, 0, and the entry for 1 is returned; the result is
	/// null when every threshold is above the count.
	/// </summary>
	public RefreshCost GetCurrentRefreshCost()
	{
		enemyRefreshCosts.Sort((a, b) => { return b.refreshNumber.CompareTo(a.refreshNumber); });
		foreach(RefreshCost rc in enemyRefreshCosts)
		{
			if(persistence.numEnemyRefreshes >= rc.refreshNumber)
			{
				return rc;
			}
		}
		return null;
	}

	/// <summary>
	/// Applies the server's new refresh count and price locally and then calls action; the new
	/// opponents themselves are not read from this reply.
	/// </summary>
	public void RefreshEnemies(System.Action action = null)
	{
		ConnectingUI.Instance.Push();

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "arena_refresh_enemies";
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate (object response)
		{
			Debug.Log("Server  response: " + response);

			JArray pktResp = response as JArray;
			JObject serverResponse = pktResp[0]["resp"] as JObject;
			int numEnemyRefreshes = (int)serverResponse["numEnemyRefreshes"];
			int cost = (int)serverResponse["cost"];
			Globals.ECurrency currency = (Globals.ECurrency)System.Enum.Parse(typeof(Globals.ECurrency), serverResponse["currency"].ToString(), true);
			persistence.numEnemyRefreshes = numEnemyRefreshes;

			// Only gold and gems are deducted locally; any other currency leaves the player's
			// balances unchanged.
			switch (currency)
			{
				case Globals.ECurrency.Gold:
					Session.Instance.Player.Gold -= cost;
					break;
				case Globals.ECurrency.Gems:
					Session.Instance.Player.Gems -= cost;
					break;
				default:
					break;
			}

			ConnectingUI.Instance.Pop();
			if(action != null)
			{
				action();
			}
			return true;
		};
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// Returns true if the specified crafting material is contained in any chests in the current reward tier.
	/// </summary>
	public bool ContainsMaterialInChests(CraftingMaterial material)
	{
		// Empty when the score matches no tier, in which case the method returns false.
		var chests = GetCurrentChests();
		foreach (ArenaChest chest in chests.Values)
		{
			if (chest.ContainsMaterial(material)) { return true; }
		}
		return false;
	}
}
