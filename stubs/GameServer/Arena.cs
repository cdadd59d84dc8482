// Stand-in for the game's server (not available here): the King's Arena — each player's arena state, opponents
// picked from the other stored players, battles and their log, chests, enemy refreshes, monthly seasons and the ranking.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Server
	{
		JToken RoutePvp(PlayerState p, string path, Dictionary<string, string> args) => commands.Route(p, path, args);
	}

	public partial class PlayerState
	{
		public List<string> ArenaTeam = new List<string>();
		// Ids of the opponents offered (null: pick anew on the next read).
		public List<string> ArenaEnemies;
		// Opponents offered before a refresh, offered again only when nobody else is left.
		public List<string> ArenaRefreshed = new List<string>();
		public int ArenaRefreshes, ArenaBattles, ArenaWins;
		public DateTimeOffset ArenaStaminaSince;
		// The season last fought in (playerEventId), the season whose rewards were claimed, the title won.
		public string ArenaSeason, ArenaSeasonClaimed, ArenaTitle;
		public readonly Dictionary<string, int> ArenaSeasonScores = new Dictionary<string, int>();
		public JArray ArenaLog = new JArray();
		// Victories per chest type and the reset period they count in; chests ready to open per type.
		public readonly Dictionary<string, int> ArenaVictories = new Dictionary<string, int>();
		public readonly Dictionary<string, long> ArenaVictoryPeriod = new Dictionary<string, long>();
		public readonly Dictionary<string, int> ArenaChests = new Dictionary<string, int>();
		public readonly Dictionary<string, DateTimeOffset> ArenaCooldowns = new Dictionary<string, DateTimeOffset>();
		// The team sent on entering a battle not yet ended.
		public JArray ArenaEntered;
	}

	public partial class Commands
	{
		static readonly string[] ChestTypes = { "Session", "Daily", "Weekly" };

		JObject ArenaConfig => content.Find("cfg-arena") ?? new JObject();
		JObject ArenaWeek => content.Rules.SelectToken("arena.week") as JObject;
		int ArenaTeamSize => (int?)ArenaWeek?["teamSize"] ?? 1;

		// Reads of a logged-in player's own game modes; null when the path is not one of them.
		public JToken Route(PlayerState p, string path, Dictionary<string, string> args)
		{
			switch (path)
			{
				case "v1/player/arena":
					return Arena(p);
				case "v1/ranking/getrange":
					return Ranking(args);
				case "v1/player/gauntlet":
					return GauntletState(p);
			}
			return RouteGuild(p, path, args);
		}

		// Commands of the arena, guilds, bounties and gauntlet; null when cmd is none of them.
		JObject ExecutePvp(PlayerState p, string cmd, JObject a)
		{
			switch (cmd)
			{
				case "update_arena_defensive_team":
					p.ArenaTeam = Owned(p, a["team"]);
					return new JObject { ["success"] = p.ArenaTeam.Count > 0 };
				case "arena_enter":
					return ArenaEnter(p, a);
				case "arena_battle_end":
					return ArenaBattleEnd(p, a, (bool?)a["win"] ?? false);
				case "arena_quit":
					return ArenaBattleEnd(p, a, false);
				case "arena_refresh_enemies":
					return ArenaRefresh(p);
				case "open_arena_chest":
					return OpenArenaChest(p, Content.EnumName(a["chest_type"], ChestTypes));
				case "arena_get_season_results":
					return SeasonResults(p);
			}
			return ExecuteGuild(p, cmd, a) ?? ExecuteGauntlet(p, cmd, a);
		}

		static List<string> Owned(PlayerState p, JToken ids)
		{
			return (ids as JArray ?? new JArray()).Select(x => (string)x).Where(id => p.Archetype(id) != null).Distinct().ToList();
		}

		#region Seasons and timers
		// A season is a calendar month (UTC); the arena closes seasonEndCooldown seconds before its end.
		string SeasonId(DateTimeOffset t) => "season-" + t.UtcDateTime.ToString("yyyy-MM");

		DateTimeOffset SeasonEnd(DateTimeOffset t)
		{
			return new DateTimeOffset(t.Year, t.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1);
		}

		// Chest victories count within periods of chestVictoriesResetTime seconds (Session, Daily, Weekly).
		long ChestPeriodSeconds(int type)
		{
			JArray times = ArenaConfig["chestVictoriesResetTime"] as JArray;
			int[] fallback = { 3600, 86400, 604800 };
			return Math.Max(1, times != null && type < times.Count ? (int)times[type] : fallback[type]);
		}

		long ChestPeriod(int type) => store.Now.ToUnixTimeSeconds() / ChestPeriodSeconds(type);

		// A score belongs to the season it was won in: a player whose last season is over starts the new one at 0.
		void StartSeason(PlayerState p)
		{
			if (p.ArenaSeason != SeasonId(store.Now))
				p.ArenaScore = 0;
		}

		void RefreshArena(PlayerState p)
		{
			StartSeason(p);
			int max = (int?)ArenaConfig["maxStaminaRefill"] ?? content.Rule("arena.stamina", 5);
			int refill = Math.Max(1, (int?)ArenaConfig["staminaRefillTime"] ?? 3600);
			if (p.ArenaStamina >= max)
			{
				p.ArenaStaminaSince = store.Now;
			}
			else
			{
				int gained = (int)((store.Now - p.ArenaStaminaSince).TotalSeconds / refill);
				p.ArenaStamina = Math.Min(max, p.ArenaStamina + gained);
				p.ArenaStaminaSince = p.ArenaStamina >= max ? store.Now : p.ArenaStaminaSince.AddSeconds(gained * refill);
			}
			for (int i = 0; i < ChestTypes.Length; i++)
			{
				if (p.ArenaVictoryPeriod.TryGetValue(ChestTypes[i], out long period) && period != ChestPeriod(i))
					p.ArenaVictories[ChestTypes[i]] = 0;
				p.ArenaVictoryPeriod[ChestTypes[i]] = ChestPeriod(i);
			}
		}

		int ArenaSecondsToMoreStamina(PlayerState p)
		{
			int max = (int?)ArenaConfig["maxStaminaRefill"] ?? content.Rule("arena.stamina", 5);
			int refill = Math.Max(1, (int?)ArenaConfig["staminaRefillTime"] ?? 3600);
			return p.ArenaStamina >= max ? -1 : Math.Max(1, refill - (int)(store.Now - p.ArenaStaminaSince).TotalSeconds);
		}
		#endregion

		#region State and opponents
		JObject Arena(PlayerState p)
		{
			RefreshArena(p);
			// A new arena player defends with their first team-size heroes until they pick a team.
			if (p.ArenaTeam.Count == 0)
				p.ArenaTeam = p.List("archetypes").Take(ArenaTeamSize).Select(x => (string)x["id"]).ToList();
			DateTimeOffset now = store.Now;
			string season = SeasonId(now);
			int secondsToEnd = (int)(SeasonEnd(now) - now).TotalSeconds;
			DateTime day = now.UtcDateTime.Date;
			int untilMonday = ((int)DayOfWeek.Monday - (int)day.DayOfWeek + 7) % 7;
			DateTime nextWeek = day.AddDays(untilMonday == 0 ? 7 : untilMonday);
			JObject victories = new JObject(), ready = new JObject(), nextChests = new JObject();
			for (int i = 0; i < ChestTypes.Length; i++)
			{
				victories[ChestTypes[i]] = p.ArenaVictories.TryGetValue(ChestTypes[i], out int v) ? v : 0;
				if (p.ArenaChests.TryGetValue(ChestTypes[i], out int n) && n > 0)
					ready[ChestTypes[i]] = n;
				nextChests[ChestTypes[i]] = (int)(ChestPeriodSeconds(i) - now.ToUnixTimeSeconds() % ChestPeriodSeconds(i));
			}
			JObject cooldowns = new JObject();
			foreach (KeyValuePair<string, DateTimeOffset> c in p.ArenaCooldowns.Where(c => c.Value > now))
				cooldowns[c.Key] = (int)Math.Ceiling((c.Value - now).TotalSeconds);
			List<PlayerState> inSeason = SeasonPlayers(season);
			JObject persistence = new JObject
			{
				["score"] = p.ArenaScore, ["rank"] = p.ArenaSeason == season ? inSeason.IndexOf(p) : -1, ["defensiveTeam"] = new JArray(p.ArenaTeam),
				["archetypeCooldowns"] = cooldowns, ["arenaVictories"] = victories, ["stamina"] = p.ArenaStamina, ["secondsToMoreStamina"] = ArenaSecondsToMoreStamina(p),
				["availableChests"] = new JArray(ChestTypes.Where(t => !ready.ContainsKey(t))), ["readyToOpenChests"] = ready, ["secondsToNextChests"] = nextChests,
				["battles"] = p.ArenaLog.DeepClone(), ["inSeason"] = p.ArenaSeason == season, ["playerEventId"] = p.ArenaSeason,
				["lastSeasonRewardsClaimed"] = p.ArenaSeasonClaimed, ["playerTitle"] = p.ArenaTitle, ["numEnemyRefreshes"] = p.ArenaRefreshes,
				["totalArenaBattles"] = p.ArenaBattles, ["totalArenaWins"] = p.ArenaWins
			};
			JObject reply = new JObject
			{
				["persistence"] = persistence, ["currentEnemies"] = new JArray(Enemies(p).Select(e => Enemy(p, e))),
				["currentSeasonId"] = season, ["secondsToArenaCooldown"] = Math.Max(0, secondsToEnd - ((int?)ArenaConfig["seasonEndCooldown"] ?? 0)),
				["secondsToNextSeason"] = secondsToEnd, ["secondsToEndOfWeek"] = (int)(nextWeek - now.UtcDateTime).TotalSeconds, ["numPlayersInSeason"] = inSeason.Count
			};
			if (ArenaWeek != null)
			{
				reply["currentWeek"] = ArenaWeek.DeepClone();
				reply["currentWeekNumber"] = System.Globalization.ISOWeek.GetWeekOfYear(now.UtcDateTime);
			}
			return reply;
		}

		// Players who fought in the season, best score first.
		List<PlayerState> SeasonPlayers(string season)
		{
			return store.Players.Where(x => x.ArenaSeasonScores.ContainsKey(season))
				.OrderByDescending(x => x.ArenaSeasonScores[season]).ThenBy(x => x.Id).ToList();
		}

		// Up to three other players with a full team, the closest in score first; kept until a battle or a refresh.
		List<PlayerState> Enemies(PlayerState p)
		{
			if (p.ArenaEnemies == null || p.ArenaEnemies.Count == 0)
			{
				store.Players.ToList().ForEach(StartSeason);
				p.ArenaEnemies = store.Players.Where(x => x != p && x.List("archetypes").Count >= ArenaTeamSize)
					.OrderBy(x => p.ArenaRefreshed.Contains(x.Id)).ThenBy(x => Math.Abs(x.ArenaScore - p.ArenaScore)).ThenBy(x => x.Id).Take(3).Select(x => x.Id).ToList();
			}
			return p.ArenaEnemies.Select(id => store.Get(id)).Where(x => x != null).ToList();
		}

		// Points at stake: 10, one more (win) or one less (loss) for every 10 points the opponent is above.
		static int WinScore(PlayerState p, PlayerState o) => Math.Clamp(10 + (o.ArenaScore - p.ArenaScore) / 10, 1, 30);
		static int LoseScore(PlayerState p, PlayerState o) => Math.Min(p.ArenaScore, Math.Clamp(10 - (o.ArenaScore - p.ArenaScore) / 10, 1, 30));

		JObject Enemy(PlayerState p, PlayerState o)
		{
			int range = (int?)(ArenaConfig["difficultyRanges"] as JArray)?.FirstOrDefault() ?? 50;
			int diff = o.ArenaScore - p.ArenaScore;
			// Arena.MatchDifficulty by number (the client parses the value's text as JSON). The defensive team fights first: the client takes the opponent's first archetypes.
			JObject profile = (JObject)store.Profile(o).DeepClone();
			JArray archetypes = (JArray)profile["archetypes"];
			profile["archetypes"] = new JArray(archetypes.OrderBy(x => o.ArenaTeam.IndexOf((string)x["id"]) is int i && i >= 0 ? i : int.MaxValue));
			JObject enemy = new JObject
			{
				["difficulty"] = diff < -range ? 0 : diff > range ? 2 : 1, ["playerId"] = o.Id, ["player"] = profile,
				["opponentScore"] = o.ArenaScore, ["winScore"] = WinScore(p, o), ["loseScore"] = LoseScore(p, o)
			};
			// A title is sent only when there is one (the client reads its text).
			if (o.ArenaTitle != null)
				enemy["playerTitle"] = o.ArenaTitle;
			return enemy;
		}
		#endregion

		#region Battles
		JObject ArenaEnter(PlayerState p, JObject a)
		{
			RefreshArena(p);
			List<string> team = Owned(p, a["archetypes"]);
			if (p.ArenaStamina <= 0 || team.Count == 0)
				return new JObject { ["success"] = false, ["error"] = p.ArenaStamina <= 0 ? "no arena stamina" : "no team" };
			if (p.ArenaStamina == ((int?)ArenaConfig["maxStaminaRefill"] ?? content.Rule("arena.stamina", 5)))
				p.ArenaStaminaSince = store.Now;
			p.ArenaStamina--;
			p.ArenaBattles++;
			p.ArenaEntered = new JArray(team);
			return new JObject { ["success"] = true, ["stamina"] = p.ArenaStamina };
		}

		// Win or loss against an offered opponent: the points at stake, the log of both players, chest
		// victories, hero cooldowns and the season score; new opponents are picked for the next read.
		JObject ArenaBattleEnd(PlayerState p, JObject a, bool win)
		{
			PlayerState o = store.Get((string)a["opponent"]);
			if (o == null || p.ArenaEntered == null || p.ArenaEnemies == null || !p.ArenaEnemies.Contains(o.Id))
				return new JObject { ["points"] = 0, ["error"] = "no battle against this opponent" };
			RefreshArena(p);
			int points = win ? WinScore(p, o) : -LoseScore(p, o);
			JObject battle = new JObject
			{
				["initiator"] = Participant(p, a["player_archetypes"], (int?)a["attacker_power_score"] ?? 0),
				["opponent"] = Participant(o, a["opponent_archetypes"], (int?)a["opponent_power_score"] ?? 0),
				["winner"] = win ? p.Id : o.Id, ["totalScore"] = Math.Abs(points), ["endOfBattleTimestamp"] = store.Now.ToUnixTimeMilliseconds()
			};
			p.ArenaLog.Add(battle);
			o.ArenaLog.Add(battle.DeepClone());
			p.ArenaScore += points;
			string season = SeasonId(store.Now);
			p.ArenaSeason = season;
			p.ArenaSeasonScores[season] = p.ArenaScore;
			if (win)
			{
				p.ArenaWins++;
				JArray required = ArenaConfig["victoriesRequiredChest"] as JArray;
				for (int i = 0; i < ChestTypes.Length; i++)
				{
					string t = ChestTypes[i];
					p.ArenaVictories[t] = (p.ArenaVictories.TryGetValue(t, out int v) ? v : 0) + 1;
					if (required != null && i < required.Count && p.ArenaVictories[t] >= (int)required[i])
					{
						p.ArenaVictories[t] = 0;
						p.ArenaChests[t] = (p.ArenaChests.TryGetValue(t, out int n) ? n : 0) + 1;
					}
				}
			}
			int cooldown = (int?)ArenaConfig["archetypeCooldownTime"] ?? 0;
			foreach (string id in p.ArenaEntered.Select(x => (string)x).Where(_ => cooldown > 0))
				p.ArenaCooldowns[id] = store.Now.AddSeconds(cooldown);
			p.ArenaEntered = null;
			p.ArenaEnemies = null;
			p.ArenaRefreshed.Clear();
			return new JObject { ["points"] = points };
		}

		JObject Participant(PlayerState x, JToken archetypes, int power)
		{
			return new JObject
			{
				["playerId"] = x.Id, ["playerName"] = x.Profile["name"], ["scoreBeforeBattle"] = x.ArenaScore, ["powerScore"] = power,
				["archetypeData"] = new JArray((archetypes as JArray ?? new JArray()).Select(id => new JObject
				{
					["archetypeId"] = id, ["archetypeLevel"] = (int?)x.Archetype((string)id)?["level"] ?? 0
				}))
			};
		}

		// The configured cost of the highest step the refresh count has reached; paid, then new opponents.
		JObject ArenaRefresh(PlayerState p)
		{
			JObject step = (ArenaConfig["enemyRefreshCosts"] as JArray ?? new JArray()).OfType<JObject>()
				.Where(c => p.ArenaRefreshes >= ((int?)c["refreshNumber"] ?? 0)).OrderByDescending(c => (int?)c["refreshNumber"] ?? 0).FirstOrDefault();
			int cost = (int?)step?["cost"] ?? 0;
			string currency = Content.EnumName(step?["currency"], Currencies);
			string key = currency.ToLowerInvariant();
			if (p.Int(key) < cost)
				return new JObject { ["numEnemyRefreshes"] = p.ArenaRefreshes, ["cost"] = 0, ["currency"] = currency, ["error"] = "not enough " + key };
			p.Add(key, -cost);
			p.Add(key == "gold" ? "totalGoldSpent" : key == "gems" ? "totalGemsSpent" : "totalFragmentsSpent", cost);
			p.ArenaRefreshes++;
			p.ArenaRefreshed = Enemies(p).Select(x => x.Id).ToList();
			p.ArenaEnemies = null;
			return new JObject { ["numEnemyRefreshes"] = p.ArenaRefreshes, ["cost"] = cost, ["currency"] = currency };
		}
		#endregion

		#region Chests and seasons
		// The chest of this type in the player's score tier: each item drops by its chance (one always drops),
		// in a quantity between its bounds, and is given here.
		JObject OpenArenaChest(PlayerState p, string type)
		{
			int index = Array.IndexOf(ChestTypes, type);
			JObject tier = ArenaTier(p.ArenaScore);
			string chestId = index < 0 || tier == null ? null : content.RefIds(tier["chests"]).ElementAtOrDefault(index);
			JObject chest = content.Find(chestId);
			if (chest == null || !p.ArenaChests.TryGetValue(type, out int ready) || ready <= 0)
				return new JObject { ["success"] = false };
			p.ArenaChests[type] = ready - 1;
			List<JObject> items = content.RefIds(chest["chestItems"]).Select(content.Find).Where(x => x != null).ToList();
			List<JObject> dropped = items.Where(x => random.Next(100) < ((int?)x["dropChance"] ?? 100)).ToList();
			if (dropped.Count == 0 && items.Count > 0)
				dropped.Add(items[random.Next(items.Count)]);
			JArray rewards = new JArray();
			foreach (JObject item in dropped)
			{
				string container = content.RefId(item["item"]);
				int min = (int?)item["minQuantity"] ?? 1, max = Math.Max(min, (int?)item["maxQuantity"] ?? min);
				int quantity = random.Next(min, max + 1);
				JArray cards = GiveContainer(p, container, quantity);
				rewards.Add(new JObject { ["rewardContainerId"] = container, ["quantity"] = quantity, ["randomRewardId"] = null, ["addedCards"] = cards });
			}
			return new JObject { ["success"] = true, ["reward_tier_id"] = (string)tier["$id"], ["rewards"] = rewards };
		}

		// The score tier holding the score (maxScore 0: no upper bound), first match in config order.
		JObject ArenaTier(int score)
		{
			foreach (string id in content.RefIds(ArenaConfig["arenaTiers"]))
			{
				JObject t = content.Find(id);
				int min = (int?)t?["minScore"] ?? 0, max = (int?)t?["maxScore"] ?? 0;
				if (t != null && score >= min && (max == 0 || score <= max))
				{
					JObject tier = (JObject)t.DeepClone();
					tier["$id"] = id;
					return tier;
				}
			}
			return null;
		}

		// The season tier of a zero-based rank among count players: rank bounds, or percentages of the count.
		JObject SeasonTier(int rank, int count)
		{
			rank++;
			int minRank = 0, maxRank = 0;
			JObject last = null;
			foreach (JObject t in content.RefIds(ArenaConfig["seasonTiers"]).Select(content.Find).Where(x => x != null))
			{
				last = t;
				if ((bool?)t["isPercentage"] == true)
				{
					int top = (int)Math.Round(((int?)t["maxPercentage"] ?? 0) * count / 100.0, MidpointRounding.AwayFromZero);
					if (top > maxRank)
					{
						minRank = maxRank + 1;
						maxRank = top;
					}
				}
				else
				{
					minRank = (int?)t["minRank"] ?? 0;
					maxRank = (int?)t["maxRank"] ?? 0;
				}
				if (minRank <= rank && rank <= maxRank)
					return t;
			}
			return last;
		}

		// Results of the last season fought in, once it is over: its tier's rewards are given and its title kept.
		JObject SeasonResults(PlayerState p)
		{
			string season = p.ArenaSeason;
			if (season == null || season == SeasonId(store.Now) || season == p.ArenaSeasonClaimed)
				return new JObject { ["success"] = false };
			List<PlayerState> ranked = SeasonPlayers(season);
			int rank = ranked.IndexOf(p);
			JObject tier = SeasonTier(rank, ranked.Count);
			p.ArenaSeasonClaimed = season;
			List<string> rewards = content.RefIds(tier?["rewards"]);
			foreach (string id in rewards)
				GiveContainer(p, id);
			string title = tier != null && (bool?)tier["hasPlayerArenaTitle"] != false ? content.RefId(tier["playerArenaTitle"]) : null;
			if (title != null)
				p.ArenaTitle = title;
			return new JObject
			{
				["success"] = true, ["rewards"] = new JArray(rewards), ["playerTitle"] = title ?? string.Empty,
				["lastSeasonParticipatedInfo"] = new JObject { ["score"] = p.ArenaSeasonScores[season], ["rank"] = rank, ["inSeason"] = true, ["seasonTier"] = IdOfConfig(tier) }
			};
		}

		static string IdOfConfig(JObject config) => config?["configId"] is JObject o ? (string)o["value"] : (string)config?["configId"];

		// A page of a season's players by zero-based rank (rootPlayer: start is relative to that player's rank),
		// or by score (rank=False: start is the highest score shown).
		JObject Ranking(Dictionary<string, string> args)
		{
			args.TryGetValue("season", out string season);
			List<PlayerState> ranked = SeasonPlayers(season ?? SeasonId(store.Now));
			int.TryParse(args.TryGetValue("start", out string s) ? s : null, out int start);
			int count = int.TryParse(args.TryGetValue("count", out string c) ? c : null, out int n) ? n : 10;
			PlayerState root = args.TryGetValue("rootPlayer", out string rootId) ? store.Get(rootId) : null;
			int rootRank = root == null ? -1 : ranked.IndexOf(root);
			if (args.TryGetValue("rank", out string byRank) && byRank == "False")
				start = ranked.FindIndex(x => x.ArenaSeasonScores[season ?? SeasonId(store.Now)] <= start);
			else if (rootRank >= 0)
				start += rootRank;
			start = Math.Max(0, start);
			JArray players = new JArray(ranked.Skip(start).Take(Math.Max(0, count)).Select(x => new JObject
			{
				["id"] = x.Id, ["name"] = x.Profile["name"], ["score"] = (float)x.ArenaSeasonScores[season ?? SeasonId(store.Now)], ["rank"] = ranked.IndexOf(x),
				["fameLevel"] = x.Int("fameLevel"), ["vipTime"] = StoreFront.VipActive(x), ["playerTitle"] = x.ArenaTitle
			}));
			JObject reply = new JObject { ["totalPlayers"] = ranked.Count, ["players"] = players };
			if (root != null)
			{
				reply["rootPlayerRank"] = rootRank;
				reply["rootPlayerScore"] = root.ArenaScore;
			}
			return reply;
		}
		#endregion
	}
}
