// Stand-in for the game's server (not available here): guild war events on a schedule from content/server rules
// (announced, active with its wars and cooldowns, waiting for winners, over), guilds signed up to an event, wars
// pairing signed-up guilds, battles and members' scores, battle keys, hero requests and donations, reward wheel
// spins; the event, war, leaderboard and winners reads the client's GuildWarController makes, computed from them.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class PlayerState
	{
		// The war whose battle keys were handed out; spins taken per event; the next hero request allowed.
		public string BattleKeysWar;
		public Dictionary<string, int> GuildWarSpins = new Dictionary<string, int>();
		public DateTimeOffset NextArchetypeRequest;
	}

	public partial class Store
	{
		// Events by "<event id>#<cycle>": "signedUp" [guild ids], "wars" [as the client reads them, plus "$index"
		// and "$scores" {guild: {player: score}}], "scores" {guild: {player: score}}, "requests" [hero requests].
		public readonly Dictionary<string, JObject> GuildWarEvents = new Dictionary<string, JObject>();
		// The moment the schedule of events starts: the server's first read of it.
		public DateTimeOffset? GuildWarsSince;
	}

	public partial class Commands
	{
		// Where the schedule stands: the event of this cycle, its state and the seconds into the cycle.
		class WarClock
		{
			public string EventId, Key, PreviousKey;
			public JObject Event;
			public long IntoCycle, Announce, Length, WinnersAfter, Cycle;
			public bool Announcing => IntoCycle < Announce;
			public bool Running => IntoCycle >= Announce && IntoCycle < Announce + Length;
			public bool AwaitingWinners => IntoCycle >= Announce + Length && IntoCycle < Announce + Length + WinnersAfter;
			public long IntoEvent => IntoCycle - Announce;
			public long Period => Math.Max(1, (long?)Event["warDurationSeconds"] ?? 0) + ((long?)Event["cooldownSeconds"] ?? 0);
			public int WarIndex => (int)(IntoEvent / Period);
			public bool WarTime => Running && IntoEvent % Period < ((long?)Event["warDurationSeconds"] ?? 0);
			// The event whose scores the leaderboards show: this one once it started, else the last one.
			public string RankedKey => IntoCycle >= Announce ? Key : PreviousKey;
		}

		JObject WarConfig => content.Find("cfg-guildwarcontroller") ?? new JObject();
		int WarRule(string name, int fallback) => (int?)WarConfig[name] ?? fallback;

		WarClock Clock()
		{
			List<string> events = (content.Rules.SelectToken("guildWars.events") as JArray ?? new JArray()).Select(x => (string)x).ToList();
			if (events.Count == 0)
				return null;
			store.GuildWarsSince ??= store.Now;
			WarClock c = new WarClock
			{
				Announce = content.Rule("guildWars.announceSeconds", 3600), Length = content.Rule("guildWars.eventSeconds", 86400),
				WinnersAfter = content.Rule("guildWars.winnersAfterSeconds", 600)
			};
			long cycleLength = c.Announce + c.Length + c.WinnersAfter + content.Rule("guildWars.restSeconds", 3600);
			long since = (long)(store.Now - store.GuildWarsSince.Value).TotalSeconds;
			c.Cycle = since / cycleLength;
			c.IntoCycle = since % cycleLength;
			c.EventId = events[(int)(c.Cycle % events.Count)];
			c.Event = content.Find(c.EventId) ?? new JObject();
			c.Key = c.EventId + "#" + c.Cycle;
			c.PreviousKey = c.Cycle == 0 ? null : events[(int)((c.Cycle - 1) % events.Count)] + "#" + (c.Cycle - 1);
			return c;
		}

		JObject WarEvent(string key)
		{
			if (key == null)
				return null;
			if (!store.GuildWarEvents.TryGetValue(key, out JObject ev))
				store.GuildWarEvents[key] = ev = new JObject { ["signedUp"] = new JArray(), ["wars"] = new JArray(), ["scores"] = new JObject(), ["requests"] = new JArray() };
			return ev;
		}

		static string EventIdOf(string key) => key?.Substring(0, key.LastIndexOf('#'));

		// A member's score in a scores map, made on first use.
		static JObject Score(JObject scores, string guild, string player)
		{
			JObject g = scores[guild] as JObject ?? (JObject)(scores[guild] = new JObject());
			return g[player] as JObject ?? (JObject)(g[player] = new JObject { ["score"] = 0, ["wins"] = 0, ["losses"] = 0, ["defensiveWins"] = 0 });
		}

		// The guild the player fights for in the event: the one they scored for, else their own guild if it signed up.
		string GuildForEvent(PlayerState p, JObject ev)
		{
			if (ev == null)
				return null;
			string scored = ((JObject)ev["scores"]).Properties().FirstOrDefault(g => ((JObject)g.Value)[p.Id] != null)?.Name;
			string own = (string)p.Profile["guildId"];
			return scored ?? (Ids(ev["signedUp"]).Contains(own) ? own : null);
		}

		static int GuildScore(JObject ev, string guild) => (ev["scores"][guild] as JObject)?.Properties().Sum(m => (int)m.Value["score"]) ?? 0;

		// Signed-up guilds, best event score first (then by sign-up order).
		static List<string> RankedGuilds(JObject ev)
		{
			List<string> signed = Ids(ev?["signedUp"]);
			return signed.OrderByDescending(g => GuildScore(ev, g)).ThenBy(signed.IndexOf).ToList();
		}

		// The war of this index the guild fights in, paired now with a signed-up guild still without one if needed.
		JObject WarOf(WarClock c, JObject ev, string guild, bool pair)
		{
			JArray wars = (JArray)ev["wars"];
			JObject war = wars.OfType<JObject>().FirstOrDefault(w => (int)w["$index"] == c.WarIndex && w["participants"].Any(x => (string)x["guildId"] == guild));
			if (war != null || !pair || !c.WarTime || !Ids(ev["signedUp"]).Contains(guild))
				return war;
			string other = Ids(ev["signedUp"]).FirstOrDefault(g => g != guild && store.Guild(g) != null
				&& !wars.Any(w => (int)w["$index"] == c.WarIndex && w["participants"].Any(x => (string)x["guildId"] == g)));
			if (other == null)
				return null;
			// Start and end in milliseconds: the client shows them as the battle log's timestamps.
			long start = (store.Now.ToUnixTimeSeconds() - c.IntoEvent % c.Period) * 1000;
			war = new JObject
			{
				["id"] = c.Key + "-" + c.WarIndex + "-" + wars.Count, ["startTime"] = start, ["endTime"] = start + ((long?)c.Event["warDurationSeconds"] ?? 0) * 1000,
				["participants"] = new JArray(new[] { guild, other }.Select(g => new JObject { ["guildId"] = g, ["score"] = 0, ["rank"] = 0 })),
				["battles"] = new JArray(), ["$index"] = c.WarIndex, ["$scores"] = new JObject()
			};
			wars.Add(war);
			return war;
		}

		// A war as the client reads it: participants scored and ranked from their members' points, ended or not.
		JObject ClientWar(JObject war)
		{
			JObject w = new JObject();
			foreach (JProperty prop in war.Properties().Where(x => !x.Name.StartsWith("$")))
				w[prop.Name] = prop.Value.DeepClone();
			foreach (JObject part in w["participants"].OfType<JObject>())
				part["score"] = GuildScore(new JObject { ["scores"] = war["$scores"] }, (string)part["guildId"]);
			List<JObject> parts = w["participants"].OfType<JObject>().OrderByDescending(x => (int)x["score"]).ToList();
			foreach (JObject part in parts)
				part["rank"] = parts.IndexOf(part);
			w["ended"] = store.Now.ToUnixTimeMilliseconds() >= (long)war["endTime"];
			return w;
		}

		// Battle keys are handed out anew (battleKeyRefillCount) at the start of each war.
		void RefillBattleKeys(PlayerState p, WarClock c)
		{
			string war = c.Key + "-" + c.WarIndex;
			if (!c.WarTime || p.BattleKeysWar == war)
				return;
			p.BattleKeysWar = war;
			p.Profile["battleKeys"] = (int?)c.Event["battleKeyRefillCount"] ?? 0;
			p.Profile["battleKeysPurchasedDuringCurrentWar"] = 0;
		}

		int Seconds(long seconds) => (int)Math.Max(0, seconds);

		#region Reads
		public JToken RouteGuildWar(PlayerState p, string path, Dictionary<string, string> args)
		{
			string Arg(string name) => args.TryGetValue(name, out string v) ? v : null;
			WarClock c = Clock();
			switch (path)
			{
				case "v1/guildwars/get":
				case "v1/guildwars/geteventdata":
					return c == null ? new JObject() : EventData(p, c, path == "v1/guildwars/get");
				case "v1/guildwars/getmyguildmembersrange":
				{
					JObject ev = WarEvent(c?.RankedKey);
					return MemberRanks(p, ev, GuildForEvent(p, ev), c);
				}
				case "v1/guildwars/getguildmembersrange":
					return MemberRanks(p, WarEvent(c?.RankedKey), Arg("guildId"), c);
				case "v1/guildwars/getrange":
				{
					JObject ev = WarEvent(c?.RankedKey);
					List<string> ranked = RankedGuilds(ev);
					int count = Int(Arg("count"), 10), start = Int(Arg("start"), 0);
					if (start == -2)
						start = Math.Max(0, ranked.IndexOf(Arg("rootGuild")) - count / 2);
					return new JObject { ["leaderboardEntries"] = Leaderboard(ev, ranked, start, count), ["rank"] = ranked.IndexOf(GuildForEvent(p, ev)) };
				}
				case "v1/guildwars/getwinners":
				{
					JObject ev = WarEvent(c?.RankedKey);
					List<string> ranked = RankedGuilds(ev);
					JObject reply = MemberRanks(p, ev, GuildForEvent(p, ev), c);
					reply["eventWinners"] = Leaderboard(ev, ranked, 0, 3);
					reply["rank"] = ranked.IndexOf(GuildForEvent(p, ev));
					return reply;
				}
			}
			return null;
		}

		// The config patches with this cycle's event given its start and end (milliseconds since 1970), the dates that
		// its countdowns count to.
		public JObject WithEventDates(JObject patches)
		{
			WarClock c = Clock();
			if (c == null)
				return patches;
			long start = (store.Now.ToUnixTimeSeconds() - c.IntoCycle + c.Announce) * 1000;
			JObject patch = patches[c.EventId] as JObject ?? new JObject();
			patch["start"] = start;
			patch["end"] = start + c.Length * 1000;
			patches[c.EventId] = patch;
			return patches;
		}

		// The three event slots, their timers, the player's guild's sign-up, war, scores, keys and hero requests.
		JObject EventData(PlayerState p, WarClock c, bool full)
		{
			JObject ev = WarEvent(c.Key);
			string guild = (string)p.Profile["guildId"];
			RefillBattleKeys(p, c);
			JObject d = new JObject { ["battleKeys"] = p.Int("battleKeys"), ["battleKeysPurchasedCurrentWar"] = p.Int("battleKeysPurchasedDuringCurrentWar"), ["numSignedUpGuilds"] = Ids(ev["signedUp"]).Count };
			if (c.Announcing)
			{
				d["guildWarEventToAnnounce"] = c.EventId;
				d["secondsToEventStart"] = Seconds(c.Announce - c.IntoCycle);
				if (c.PreviousKey != null)
					d["previousGuildWarEvent"] = EventIdOf(c.PreviousKey);
			}
			else if (c.Running || c.AwaitingWinners)
			{
				d["activeGuildWarEvent"] = c.EventId;
				if (c.Running)
					d["secondsToEventEnd"] = Seconds(c.Announce + c.Length - c.IntoCycle);
				else
					d["secondsToAnnounceWinners"] = Seconds(c.Announce + c.Length + c.WinnersAfter - c.IntoCycle);
				if (c.WarTime)
					d["secondsToEndOfWar"] = Seconds(c.Period - c.IntoEvent % c.Period - ((long?)c.Event["cooldownSeconds"] ?? 0));
				else if (c.Running && c.IntoEvent + c.Period - c.IntoEvent % c.Period < c.Length)
					d["secondsToNextWar"] = Seconds(c.Period - c.IntoEvent % c.Period);
			}
			else
			{
				d["previousGuildWarEvent"] = c.EventId;
				d["secondsToNextEventStart"] = Seconds(c.Announce + c.Length + c.WinnersAfter + content.Rule("guildWars.restSeconds", 3600) - c.IntoCycle);
			}
			JObject ranked = WarEvent(c.RankedKey);
			string forEvent = GuildForEvent(p, ranked);
			d["signedUp"] = guild != null && Ids(ev["signedUp"]).Contains(guild) || !c.Announcing && forEvent != null && c.RankedKey == c.Key;
			if (forEvent != null)
			{
				d["guildForWarEvent"] = forEvent;
				d["rank"] = RankedGuilds(ranked).IndexOf(forEvent);
				d["eventScore"] = GuildScore(ranked, forEvent);
				d["playerScore"] = MemberScore(p, ranked, forEvent, c);
			}
			JObject war = guild == null || c.Announcing ? null : WarOf(c, ev, guild, full);
			if (war != null && full)
			{
				List<string> guilds = war["participants"].Select(x => (string)x["guildId"]).ToList();
				d["currentWar"] = ClientWar(war);
				d["guilds"] = new JArray(guilds.Select(g => store.Guild(g)).Where(g => g != null).Select(ClientGuild));
				d["members"] = new JObject(guilds.Where(g => store.Guild(g) != null).Select(g => new JProperty(g, Members(store.Guild(g)))));
				d["scores"] = war["$scores"].DeepClone();
			}
			if (c.Running)
			{
				JArray requests = new JArray(((JArray)ev["requests"]).Where(r => (string)r["guildId"] == guild && (int)r["$index"] == c.WarIndex).Select(r => new JObject(((JObject)r).Properties().Where(x => !x.Name.StartsWith("$")))));
				d["archetype_requests"] = requests;
				if (p.NextArchetypeRequest > store.Now)
					d["seconds_to_archetype_request"] = Seconds((long)Math.Ceiling((p.NextArchetypeRequest - store.Now).TotalSeconds));
				JToken filled = requests.FirstOrDefault(r => (string)r["requesterId"] == p.Id && r["donorId"].Type != JTokenType.Null && !(bool)r["used"]);
				if (filled != null && store.Get((string)filled["donorId"]) is PlayerState donor)
				{
					d["donor"] = store.Profile(donor).ToString(Formatting.None);
					d["donor_id"] = donor.Id;
				}
			}
			return d;
		}

		// Spins once the winners are out: minSpinsPerGuildMember plus numSpinsContributedPerMember per win, up to the maximum.
		JObject MemberScore(PlayerState p, JObject ev, string guild, WarClock c)
		{
			JObject s = (JObject)Score((JObject)ev["scores"], guild, p.Id).DeepClone();
			string key = store.GuildWarEvents.FirstOrDefault(x => x.Value == ev).Key;
			int total = EventOver(c, key) ? Math.Clamp(WarRule("minSpinsPerGuildMember", 0) + (int)s["wins"] * WarRule("numSpinsContributedPerMember", 0), WarRule("minSpinsPerGuildMember", 0), WarRule("maxSpinsPerGuildMember", 0)) : 0;
			s["totalSpins"] = total;
			s["numSpinsRemaining"] = total - (p.GuildWarSpins.TryGetValue(key ?? string.Empty, out int used) ? used : 0);
			return s;
		}

		// The event's winners are out: an earlier cycle's event, or this one past its wait for winners.
		static bool EventOver(WarClock c, string key) => c != null && key != null && (key != c.Key || !c.Announcing && !c.Running && !c.AwaitingWinners);

		// A guild's members ranked by their event score, and the player's place among them.
		JObject MemberRanks(PlayerState p, JObject ev, string guildId, WarClock c)
		{
			JObject g = store.Guild(guildId);
			if (ev == null || g == null)
				return new JObject { ["ranks"] = new JArray(), ["rankWithinGuild"] = -1 };
			List<PlayerState> members = ((JArray)g["members"]).Select(m => store.Get((string)m["playerId"])).Where(x => x != null)
				.Concat((ev["scores"][guildId] as JObject)?.Properties().Select(x => store.Get(x.Name)).Where(x => x != null) ?? Enumerable.Empty<PlayerState>()).Distinct()
				.OrderByDescending(x => (int)Score((JObject)ev["scores"], guildId, x.Id)["score"]).ThenBy(x => (string)x.Profile["name"]).ToList();
			JArray ranks = new JArray(members.Select((x, i) =>
			{
				JObject s = MemberScore(x, ev, guildId, c);
				return new JObject
				{
					["id"] = x.Id, ["rank"] = i, ["name"] = x.Profile["name"], ["fameLevel"] = x.Int("fameLevel"), ["position"] = Member(g, x.Id)?["position"] ?? "Member",
					["score"] = s["score"], ["wins"] = s["wins"], ["losses"] = s["losses"], ["defensiveWins"] = s["defensiveWins"],
					["remainingSpins"] = s["numSpinsRemaining"], ["totalSpins"] = s["totalSpins"]
				};
			}));
			return new JObject { ["ranks"] = ranks, ["rankWithinGuild"] = members.IndexOf(p) };
		}

		// Guilds from start, count of them: event score and the wars they won and lost.
		JArray Leaderboard(JObject ev, List<string> ranked, int start, int count)
		{
			return new JArray(ranked.Skip(Math.Max(0, start)).Take(count).Select(id =>
			{
				JObject g = store.Guild(id);
				List<JObject> wars = ev["wars"].OfType<JObject>().Where(w => w["participants"].Any(x => (string)x["guildId"] == id)).Select(ClientWar).Where(w => (bool)w["ended"]).ToList();
				int wins = wars.Count(w => (string)w["participants"].First(x => (int)x["rank"] == 0)["guildId"] == id);
				return new JObject
				{
					["id"] = id, ["name"] = g?["name"] ?? string.Empty, ["rank"] = ranked.IndexOf(id), ["score"] = GuildScore(ev, id), ["wins"] = wins, ["losses"] = wars.Count - wins,
					["crest_bg"] = g?["crestBG"] ?? 0, ["crest_bgBorder"] = g?["crestBGColor"] ?? 0, ["crest_icon"] = g?["crestIcon"] ?? 0
				};
			}));
		}
		#endregion

		#region Commands
		JObject ExecuteGuildWar(PlayerState p, string cmd, JObject a)
		{
			switch (cmd)
			{
				case "guild_war_event_sign_up":
					return SignUp(p, (string)a["guildId"]);
				case "guild_war_battle_end":
					return BattleEnd(p, a);
				case "guid_war_battle_quit":
					return new JObject { ["success"] = UseDonatedHero(p, (string)a["donated_archetype"]) };
				case "purchase_battle_keys":
					return PurchaseBattleKeys(p, (int?)a["count"] ?? 1);
				case "guild_war_request_archetype":
					return RequestHero(p);
				case "guild_war_donate_archetype":
					return DonateHero(p, (string)a["requester"], (string)a["archetype"]);
				case "guild_war_event_spin_wheel":
					return SpinWheel(p);
			}
			return null;
		}

		// A leader or co-leader signs their guild up while the event is announced or running, with enough members.
		JObject SignUp(PlayerState p, string guildId)
		{
			WarClock c = Clock();
			JObject g = store.GuildOf(p);
			JObject ev = c == null ? null : WarEvent(c.Key);
			bool ok = ev != null && (c.Announcing || c.Running) && g != null && (string)g["id"] == guildId && Rank(g, p.Id) <= 1
				&& ((JArray)g["members"]).Count >= ((int?)c.Event["minPlayersGuild"] ?? 1) && !Ids(ev["signedUp"]).Contains(guildId);
			if (ok)
				((JArray)ev["signedUp"]).Add(guildId);
			return Success(ok);
		}

		// Points for the result (win, health and turns bonuses, the opponent's rank, the event's brag), one key spent;
		// a defender who holds wins a defensive win.
		JObject BattleEnd(PlayerState p, JObject a)
		{
			WarClock c = Clock();
			JObject ev = c == null ? null : WarEvent(c.Key);
			JObject war = ev?["wars"].OfType<JObject>().FirstOrDefault(w => (string)w["id"] == (string)a["war"]);
			string guild = (string)p.Profile["guildId"];
			string opponent = (string)a["opponentId"];
			string other = war?["participants"].Select(x => (string)x["guildId"]).FirstOrDefault(g => g != guild);
			int cost = WarRule("battleKeyCost", 1);
			RefillBattleKeys(p, c);
			if (war == null || guild != (string)a["guildId"] || !war["participants"].Any(x => (string)x["guildId"] == guild) || store.Guild(other) == null
				|| Member(store.Guild(other), opponent) == null || p.Int("battleKeys") < cost)
				return Success(false);
			bool win = (bool?)a["win"] ?? false;
			int health = (int?)a["health"] ?? 0, turns = (int?)a["turns"] ?? int.MaxValue;
			int points = win ? WarRule("pointsForWinning", 0) : WarRule("pointsForLosing", 0);
			JObject reply = new JObject { ["success"] = true };
			if (win)
			{
				points += (WarConfig["healthBonusPoints"] as JArray ?? new JArray()).Where(x => health >= (int)x["minHealthPercentage"]).Select(x => (int)x["extraPoints"]).DefaultIfEmpty(0).Max();
				points += (WarConfig["turnsBonusPoints"] as JArray ?? new JArray()).Where(x => turns <= (int)x["maxNumTurns"]).Select(x => (int)x["extraPoints"]).DefaultIfEmpty(0).Max();
				string position = (string)Member(store.Guild(other), opponent)["position"];
				points += (WarConfig["namedGuildMemberBonusPoints"] as JArray ?? new JArray()).Where(x => Content.EnumName(x["position"], Positions) == position).Select(x => (int)x["extraPoints"]).DefaultIfEmpty(0).Sum();
			}
			string brag = content.RefId(c.Event["eventBrag"]);
			if (win && brag != null && (string)a["bragId"] == brag)
			{
				int bonus = (int?)c.Event["pointsForBragCompletion"] ?? 0;
				points += bonus;
				reply["brag_bonus"] = bonus;
				if (p.Int("battleKeysAwardedCurrentBrag") < ((int?)c.Event["maximumBragBattleKeysAwardable"] ?? 0))
				{
					p.Add("battleKeysAwardedCurrentBrag", 1);
					p.Add("battleKeys", 1);
				}
			}
			p.Add("battleKeys", -cost);
			p.Add("totalBattleKeysSpent", cost);
			foreach (JObject scores in new[] { (JObject)war["$scores"], (JObject)ev["scores"] })
			{
				JObject s = Score(scores, guild, p.Id);
				s["score"] = (int)s["score"] + points;
				s[win ? "wins" : "losses"] = (int)s[win ? "wins" : "losses"] + 1;
				if (!win)
				{
					JObject d = Score(scores, other, opponent);
					d["defensiveWins"] = (int)d["defensiveWins"] + 1;
					d["score"] = (int)d["score"] + WarRule("pointsForDefensiveWin", 0);
				}
			}
			((JArray)war["battles"]).Add(new JObject
			{
				["initiator"] = new JObject { ["playerId"] = p.Id, ["winner"] = win }, ["opponent"] = new JObject { ["playerId"] = opponent, ["winner"] = !win },
				["completedBragId"] = reply["brag_bonus"] != null ? brag : null, ["endOfBattleTimestamp"] = store.Now.ToUnixTimeMilliseconds()
			});
			UseDonatedHero(p, (string)a["donated_archetype"]);
			p.Add("totalGuildPointsEarned", points);
			p.Add("guildPointsBalance", points);
			reply["score"] = points;
			reply["battleKeys"] = p.Int("battleKeys");
			reply["totalAwarded"] = p.Int("battleKeysAwardedCurrentBrag");
			reply["totalGuildPointsEarned"] = p.Int("totalGuildPointsEarned");
			reply["guildPointsBalance"] = p.Int("guildPointsBalance");
			return reply;
		}

		// battleKeyGemsCost gems a key, during a war, up to the event's maximumPurchasableBattleKeys; cost 0 when refused.
		JObject PurchaseBattleKeys(PlayerState p, int count)
		{
			WarClock c = Clock();
			RefillBattleKeys(p, c);
			int cost = WarRule("battleKeyGemsCost", 0) * count;
			bool ok = c != null && c.WarTime && count > 0 && p.Int("gems") >= cost
				&& p.Int("battleKeysPurchasedDuringCurrentWar") + count <= ((int?)c.Event["maximumPurchasableBattleKeys"] ?? 0);
			if (!ok)
				return new JObject { ["cost"] = 0 };
			p.Add("gems", -cost);
			p.Add("totalGemsSpent", cost);
			p.Add("battleKeys", count);
			p.Add("battleKeysPurchasedDuringCurrentWar", count);
			p.Add("totalBattleKeysBought", count);
			return new JObject { ["cost"] = cost };
		}

		// One open request per member of a fighting guild, every archetypeRequestCooldown seconds.
		JObject RequestHero(PlayerState p)
		{
			WarClock c = Clock();
			JObject ev = c == null ? null : WarEvent(c.Key);
			string guild = (string)p.Profile["guildId"];
			JArray requests = (JArray)ev?["requests"];
			bool ok = ev != null && c.WarTime && guild != null && Ids(ev["signedUp"]).Contains(guild) && store.Now >= p.NextArchetypeRequest
				&& !requests.Any(r => (string)r["requesterId"] == p.Id && (int)r["$index"] == c.WarIndex && ((string)r["archetypeId"] == null || !(bool)r["used"]));
			if (!ok)
				return Success(false);
			JObject request = new JObject
			{
				["requesterId"] = p.Id, ["guildId"] = guild, ["donorId"] = null, ["archetypeId"] = null, ["timeStamp"] = store.Now.ToUnixTimeMilliseconds(), ["used"] = false, ["$index"] = c.WarIndex
			};
			requests.Add(request);
			p.NextArchetypeRequest = store.Now.AddSeconds(WarRule("archetypeRequestCooldown", 0));
			return new JObject { ["success"] = true, ["request"] = new JObject(request.Properties().Where(x => !x.Name.StartsWith("$"))) };
		}

		// A guild mate lends one of their heroes to an open request, up to maxArchetypeDonationsPerWar a war.
		JObject DonateHero(PlayerState p, string requester, string archetype)
		{
			WarClock c = Clock();
			JObject ev = c == null ? null : WarEvent(c.Key);
			string guild = (string)p.Profile["guildId"];
			List<JObject> thisWar = ev?["requests"].OfType<JObject>().Where(r => (int)r["$index"] == c.WarIndex && (string)r["guildId"] == guild).ToList() ?? new List<JObject>();
			JObject request = thisWar.FirstOrDefault(r => (string)r["requesterId"] == requester && r["donorId"].Type == JTokenType.Null);
			bool ok = c.WarTime && request != null && requester != p.Id && p.Archetype(archetype) != null
				&& thisWar.Count(r => (string)r["donorId"] == p.Id) < WarRule("maxArchetypeDonationsPerWar", 1);
			if (!ok)
				return Success(false);
			request["donorId"] = p.Id;
			request["archetypeId"] = archetype;
			return new JObject { ["success"] = true, ["request_timestamp"] = request["timeStamp"] };
		}

		// The hero lent to this player is spent by the battle it fought in.
		bool UseDonatedHero(PlayerState p, string archetype)
		{
			JObject request = archetype == null ? null : store.GuildWarEvents.Values.SelectMany(ev => ev["requests"].OfType<JObject>())
				.FirstOrDefault(r => (string)r["requesterId"] == p.Id && (string)r["archetypeId"] == archetype && !(bool)r["used"]);
			if (request != null)
				request["used"] = true;
			return request != null;
		}

		// Once the winners are out, a member with spins left spins their guild's reward tier: one of its rewards, given.
		JObject SpinWheel(PlayerState p)
		{
			WarClock c = Clock();
			string key = c?.RankedKey;
			JObject ev = WarEvent(key);
			string guild = GuildForEvent(p, ev);
			if (!EventOver(c, key) || guild == null || (int)MemberScore(p, ev, guild, c)["numSpinsRemaining"] <= 0)
				return Success(false);
			JObject tier = RewardTier(content.Find(EventIdOf(key)), RankedGuilds(ev).IndexOf(guild), Ids(ev["signedUp"]).Count);
			List<string> rewards = content.RefIds(tier?["rewards"]);
			if (rewards.Count == 0)
				return Success(false);
			string reward = rewards[random.Next(rewards.Count)];
			p.GuildWarSpins[key] = (p.GuildWarSpins.TryGetValue(key, out int used) ? used : 0) + 1;
			return new JObject { ["success"] = true, ["added_cards"] = GiveContainer(p, reward), ["reward_container_id"] = reward };
		}

		// The event's reward tier of a 0-based rank: by rank bounds, or by cumulative percentages of the signed-up guilds;
		// ranks past every tier take the last one.
		JObject RewardTier(JObject ev, int rank, int signedUp)
		{
			List<JObject> tiers = content.RefIds(ev?["rewardTiers"]).Select(content.Find).Where(t => t != null).ToList();
			int min = 0, max = 0;
			foreach (JObject t in tiers)
			{
				if ((bool?)t["isPercentage"] == true)
				{
					int top = (int)Math.Round((int)t["maxPercentage"] * signedUp / 100.0, MidpointRounding.AwayFromZero);
					if (top > max)
					{
						min = max + 1;
						max = top;
					}
				}
				else
				{
					min = (int)t["minRank"];
					max = (int)t["maxRank"];
				}
				if (min <= rank + 1 && rank + 1 <= max)
					return t;
			}
			return tiers.LastOrDefault();
		}
		#endregion
	}
}
