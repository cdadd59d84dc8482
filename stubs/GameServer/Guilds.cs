// Stand-in for the game's server (not available here): guilds — created, searched, joined (open, by request or by
// invitation), edited and left; members' ranks, kicks, invitations, booster card requests and donations, gift points.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Store
	{
		// Guilds by id: settings, "members" [{playerId, position, giftPoints}], "invited" [player ids],
		// "joinRequests" and "boosterCardRequests" as the client reads them.
		public readonly Dictionary<string, JObject> Guilds = new Dictionary<string, JObject>();

		public JObject GuildOf(PlayerState p) => Guild((string)p.Profile["guildId"]);
		public JObject Guild(string id) => id != null && Guilds.TryGetValue(id, out JObject g) ? g : null;
	}

	public partial class PlayerState
	{
		public DateTimeOffset NextBoosterRequest, NextMessageAll, GiftPointsSince, DonationsSince;
		public int DonationsMade;
		// The guild just left: LeaveGuild tells it after the leave's reply, as its last message there.
		public string LeftGuild;
	}

	public partial class Commands
	{
		static readonly string[] Positions = { "Leader", "CoLeader", "Elder", "Member" };
		static readonly string[] Accesses = { "Open", "Closed", "InviteOnly" };

		JObject GuildConfig => content.Find("cfg-guildcontroller") ?? new JObject();
		int GuildRule(string name, int fallback) => (int?)GuildConfig[name] ?? fallback;

		#region Reads
		JToken RouteGuild(PlayerState p, string path, Dictionary<string, string> args)
		{
			string Arg(string name) => args.TryGetValue(name, out string v) ? v : null;
			switch (path)
			{
				case "v1/guild/get":
					return GuildState(p);
				case "v1/guild/getmembers":
				{
					JObject g = store.Guild(Arg("guild"));
					return g == null ? new JArray() : Members(g);
				}
				case "v1/guild/getguilds":
					return SearchGuilds(p, Arg("name"), Arg("joinableonly") == "True", Arg("language"), Int(Arg("minfamelevel"), 0), Int(Arg("maxfamelevel"), int.MaxValue));
				case "v1/guild/getinvitableplayers":
				{
					string name = Arg("name") ?? string.Empty;
					string language = Arg("language");
					return new JArray(store.Players.Where(x => x != p && store.GuildOf(x) == null && !(bool?)x.Profile["blockInvites"] == true
						&& x.Int("fameLevel") >= Int(Arg("famelevel"), 0) && ((string)x.Profile["name"] ?? string.Empty).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
						&& (string.IsNullOrEmpty(language) || x.Language == null || x.Language == language))
						.OrderByDescending(x => x.Int("fameLevel")).Take(20)
						.Select(x => new JObject { ["playerId"] = x.Id, ["name"] = x.Profile["name"], ["fameLevel"] = x.Int("fameLevel"), ["arenaScore"] = x.ArenaScore }));
				}
				case "v1/guild/getmessagesguild":
					return new JArray(store.GuildMessages((string)p.Profile["guildId"]));
			}
			return null;
		}

		static int Int(string s, int fallback) => int.TryParse(s, out int v) ? v : fallback;

		// The player's guild, the guilds inviting them, a few open guilds to join, their join requests and the
		// guild timers in seconds.
		JObject GuildState(PlayerState p)
		{
			JObject g = store.GuildOf(p);
			DateTimeOffset now = store.Now;
			int giftInterval = GuildRule("giftPointsIntervalInSeconds", 86400), donationInterval = GuildRule("boosterDonationIntervalInSeconds", 3600);
			if ((now - p.GiftPointsSince).TotalSeconds >= giftInterval)
				p.GiftPointsSince = now;
			if ((now - p.DonationsSince).TotalSeconds >= donationInterval)
			{
				p.DonationsSince = now;
				p.DonationsMade = 0;
			}
			return new JObject
			{
				["playerGuild"] = g == null ? null : ClientGuild(g),
				["invitations"] = new JArray(store.Guilds.Values.Where(x => Ids(x["invited"]).Contains(p.Id)).Select(ClientGuild)),
				["guildsToJoin"] = g != null ? new JArray() : SearchGuilds(p, string.Empty, true, null, 0, int.MaxValue),
				["joinRequests"] = new JArray(store.Guilds.Values.Where(x => (x["joinRequests"] as JArray).Any(r => (string)r["playerId"] == p.Id)).Select(x => (string)x["id"])),
				["secondsToNextRequest"] = Seconds(p.NextBoosterRequest), ["secondsToNextMessageAll"] = Seconds(p.NextMessageAll),
				["secondsToNextBoosterDonationsInterval"] = Seconds(p.DonationsSince.AddSeconds(donationInterval)),
				["boosterDonationsLeft"] = Math.Max(0, GuildRule("maxBoosterDonationsPerInterval", 5) - p.DonationsMade),
				["secondsToNextGiftPointsInterval"] = Seconds(p.GiftPointsSince.AddSeconds(giftInterval)),
				["giftCollections"] = g == null ? 0 : GiftPoints(g, p.Id) / Math.Max(1, GuildRule("giftPointsRequiredForReward", 100))
			};
		}

		int Seconds(DateTimeOffset until) => Math.Max(0, (int)Math.Ceiling((until - store.Now).TotalSeconds));

		static List<string> Ids(JToken list) => (list as JArray ?? new JArray()).Select(x => (string)x).ToList();

		// Guilds whose name holds the text, in the language, with a minimum fame between the bounds; joinable
		// only: open to the player's fame and not full.
		JArray SearchGuilds(PlayerState p, string name, bool joinable, string language, int minFame, int maxFame)
		{
			return new JArray(store.Guilds.Values.Where(g => ((string)g["name"]).IndexOf(name ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0
				&& (string.IsNullOrEmpty(language) || (string)g["language"] == language)
				&& (int)g["minFameLevel"] >= minFame && (int)g["minFameLevel"] <= maxFame
				&& (!joinable || (string)g["accessType"] != "Closed" && (int)g["minFameLevel"] <= p.Int("fameLevel") && ((JArray)g["members"]).Count < GuildRule("maximumSize", 30)))
				.OrderByDescending(g => ((JArray)g["members"]).Count).ThenBy(g => (string)g["name"]).Take(20).Select(ClientGuild));
		}

		// A guild as the client reads it: settings, requests and members with their current name, fame and score.
		JObject ClientGuild(JObject g)
		{
			JObject c = new JObject();
			foreach (JProperty prop in g.Properties().Where(x => x.Name != "invited" && x.Name != "members"))
				c[prop.Name] = prop.Value.DeepClone();
			c["members"] = Members(g);
			return c;
		}

		JArray Members(JObject g)
		{
			return new JArray(((JArray)g["members"]).Select(m => store.Get((string)m["playerId"]) is PlayerState x ? new JObject
			{
				["playerId"] = x.Id, ["name"] = x.Profile["name"], ["position"] = m["position"], ["fameLevel"] = x.Int("fameLevel"),
				["arenaScore"] = x.ArenaScore, ["giftPoints"] = m["giftPoints"], ["language"] = x.Language
			} : null).Where(m => m != null));
		}

		static JObject Member(JObject g, string playerId) => ((JArray)g["members"]).OfType<JObject>().FirstOrDefault(m => (string)m["playerId"] == playerId);
		static int Rank(JObject g, string playerId) => Member(g, playerId) is JObject m ? Array.IndexOf(Positions, (string)m["position"]) : int.MaxValue;
		static int GiftPoints(JObject g, string playerId) => (int?)Member(g, playerId)?["giftPoints"] ?? 0;
		#endregion

		#region Commands
		JObject ExecuteGuild(PlayerState p, string cmd, JObject a)
		{
			JObject g = store.Guild((string)a["guildId"]);
			JObject own = store.GuildOf(p);
			bool mine = g != null && g == own;
			switch (cmd)
			{
				case "guild_create":
					return CreateGuild(p, a);
				case "guild_join":
				{
					bool invited = g != null && Ids(g["invited"]).Contains(p.Id);
					bool open = g != null && (string)g["accessType"] == "Open" && (int)g["minFameLevel"] <= p.Int("fameLevel");
					return Success(own == null && (open || invited) && AddMember(g, p));
				}
				case "guild_request_join":
				{
					JArray requests = g?["joinRequests"] as JArray;
					bool ok = own == null && g != null && (string)g["accessType"] != "Closed" && !requests.Any(r => (string)r["playerId"] == p.Id)
						&& ((JArray)g["members"]).Count < GuildRule("maximumSize", 30);
					if (ok)
						requests.Add(new JObject { ["playerId"] = p.Id, ["playerName"] = p.Profile["name"], ["chatTimeStamp"] = (long?)a["chat_timestamp"] ?? store.Now.ToUnixTimeMilliseconds() });
					return Success(ok);
				}
				case "guild_accept_join_request":
				case "guild_deny_join_request":
				{
					JObject request = (g?["joinRequests"] as JArray)?.OfType<JObject>().FirstOrDefault(r => (string)r["playerId"] == (string)a["requesting_player_id"]);
					PlayerState asking = store.Get((string)a["requesting_player_id"]);
					if (!mine || request == null || Rank(g, p.Id) > 2)
						return Success(false);
					request.Remove();
					return Success(cmd == "guild_deny_join_request" || asking != null && store.GuildOf(asking) == null && AddMember(g, asking));
				}
				case "guild_invite":
				{
					PlayerState invited = store.Get((string)a["invitedPlayer"]);
					bool ok = mine && Rank(g, p.Id) <= 1 && invited != null && store.GuildOf(invited) == null && (bool?)invited.Profile["blockInvites"] != true;
					if (ok && !Ids(g["invited"]).Contains(invited.Id))
						((JArray)g["invited"]).Add(invited.Id);
					return Success(ok);
				}
				case "guild_invite_decline":
					(g?["invited"] as JArray)?.FirstOrDefault(x => (string)x == p.Id)?.Remove();
					return Success(g != null);
				case "guild_leave":
					p.LeftGuild = mine && RemoveMember(g, p) ? (string)g["id"] : null;
					return Success(p.LeftGuild != null);
				case "guild_kick":
				{
					PlayerState kicked = store.Get((string)a["kicked_id"]);
					return Success(mine && kicked != null && Member(g, kicked.Id) != null && Rank(g, p.Id) <= 1 && Rank(g, p.Id) < Rank(g, kicked.Id) && RemoveMember(g, kicked));
				}
				case "guild_change_member_position":
					return Success(mine && ChangePosition(g, p, (string)a["target_player_id"], (string)a["position"]));
				case "guild_edit":
					if (!mine || Rank(g, p.Id) > 1)
						return Success(false);
					foreach (var (arg, field) in new[] { ("motto", "motto"), ("crest_bg", "crestBG"), ("crest_bg_color", "crestBGColor"), ("crest_icon", "crestIcon"), ("language", "language"), ("min_fame_level", "minFameLevel") })
						if (a[arg] != null)
							g[field] = a[arg].DeepClone();
					if (a["access_type"] != null)
						g["accessType"] = Content.EnumName(a["access_type"], Accesses);
					return Success(true);
				case "guild_message_all":
				{
					bool ok = mine && Rank(g, p.Id) <= 1 && store.Now >= p.NextMessageAll && !string.IsNullOrWhiteSpace((string)a["message"]);
					if (ok)
					{
						p.NextMessageAll = store.Now.AddSeconds(GuildRule("secondsBetweenMessageAll", 3600));
						GuildPost(g, p, (string)a["message"], "info");
					}
					return Success(ok);
				}
				case "guild_request_booster_card":
					return RequestBooster(p, g, mine, a);
				case "guild_donate_booster_card":
					return DonateBooster(p, g, mine, (string)a["request_id"], (string)a["booster_id"]);
				case "guild_collect_booster_card_donation":
					return CollectDonations(p, g, mine);
				case "guild_collect_bonus_gift":
				{
					int required = GuildRule("giftPointsRequiredForReward", 100);
					bool ok = mine && GiftPoints(g, p.Id) >= required;
					if (ok)
					{
						Member(g, p.Id)["giftPoints"] = GiftPoints(g, p.Id) - required;
						List<string> configured = content.Siblings("cfg-guildcontroller").Where(c => (string)c["$type"] == "Reward").Select(c => IdOfConfig(c)).ToList();
						foreach (string id in Ids(a["rewards"]).Where(configured.Contains))
							GiveReward(p, id, 1f, 1);
					}
					return Success(ok);
				}
			}
			return null;
		}

		static JObject Success(bool ok) => new JObject { ["success"] = ok };

		// Paid with createGuildCost gold (the client takes the same); the creator leads it.
		JObject CreateGuild(PlayerState p, JObject a)
		{
			int cost = GuildRule("createGuildCost", 0);
			string name = ((string)a["name"] ?? string.Empty).Trim();
			if (store.GuildOf(p) != null || name.Length == 0 || p.Int("gold") < cost || store.Guilds.Values.Any(x => string.Equals((string)x["name"], name, StringComparison.OrdinalIgnoreCase)))
				return new JObject { ["playerGuild"] = null, ["success"] = false };
			p.Add("gold", -cost);
			p.Add("totalGoldSpent", cost);
			JObject g = new JObject
			{
				["id"] = Guid.NewGuid().ToString("N"), ["name"] = name, ["motto"] = (string)a["motto"] ?? string.Empty,
				["crestBG"] = Int((string)a["crestBG"], 0), ["crestBGColor"] = Int((string)a["crestBGColor"], 0), ["crestIcon"] = Int((string)a["crestIcon"], 0),
				["language"] = (string)a["language"], ["minFameLevel"] = Int((string)a["minFameLevel"], 0), ["accessType"] = Content.EnumName(a["accessType"], Accesses),
				["members"] = new JArray(), ["invited"] = new JArray(), ["joinRequests"] = new JArray(), ["boosterCardRequests"] = new JArray()
			};
			store.Guilds[(string)g["id"]] = g;
			AddMember(g, p, "Leader");
			return new JObject { ["playerGuild"] = ClientGuild(g), ["success"] = true };
		}

		bool AddMember(JObject g, PlayerState p, string position = "Member")
		{
			if (g == null || store.GuildOf(p) != null || ((JArray)g["members"]).Count >= GuildRule("maximumSize", 30))
				return false;
			((JArray)g["members"]).Add(new JObject { ["playerId"] = p.Id, ["position"] = position, ["giftPoints"] = 0 });
			(g["invited"] as JArray).FirstOrDefault(x => (string)x == p.Id)?.Remove();
			foreach (JObject other in store.Guilds.Values)
				(other["joinRequests"] as JArray).FirstOrDefault(r => (string)r["playerId"] == p.Id)?.Remove();
			p.Profile["guildId"] = g["id"];
			return true;
		}

		// A leader leaving hands the guild to the highest ranked member left; the last member leaving ends it.
		bool RemoveMember(JObject g, PlayerState p)
		{
			JObject m = Member(g, p.Id);
			if (m == null)
				return false;
			m.Remove();
			p.Profile["guildId"] = null;
			JArray members = (JArray)g["members"];
			if (members.Count == 0)
				store.Guilds.Remove((string)g["id"]);
			else if ((string)m["position"] == "Leader")
				members.OfType<JObject>().OrderBy(x => Array.IndexOf(Positions, (string)x["position"])).First()["position"] = "Leader";
			return true;
		}

		// Leaders and co-leaders set the rank of members below them; making someone leader steps the leader down to co-leader.
		bool ChangePosition(JObject g, PlayerState p, string targetId, string position)
		{
			JObject target = Member(g, targetId);
			int rank = Array.IndexOf(Positions, position);
			int own = Rank(g, p.Id);
			if (target == null || targetId == p.Id || rank < 0 || own > 1 || own >= Rank(g, targetId) || rank < own || rank == 0 && own != 0)
				return false;
			if (rank == 0)
				Member(g, p.Id)["position"] = "CoLeader";
			target["position"] = position;
			return true;
		}

		void GuildPost(JObject g, PlayerState p, string message, string data)
		{
			store.GuildMessages((string)g["id"]).Add(new JObject
			{
				["id"] = Guid.NewGuid().ToString("N"), ["timestamp"] = store.Now.ToUnixTimeMilliseconds(), ["guildId"] = g["id"],
				["message"] = message, ["data"] = data, ["playerName"] = p.Profile["name"], ["playerId"] = p.Id
			});
		}

		// One open request per player every secondsBetweenBoosterCardRequests.
		JObject RequestBooster(PlayerState p, JObject g, bool mine, JObject a)
		{
			if (!mine || store.Now < p.NextBoosterRequest)
				return new JObject { ["id"] = null, ["success"] = false };
			JArray requests = (JArray)g["boosterCardRequests"];
			requests.OfType<JObject>().FirstOrDefault(r => (string)r["playerId"] == p.Id)?.Remove();
			JObject request = new JObject
			{
				["id"] = Guid.NewGuid().ToString("N"), ["playerId"] = p.Id, ["element"] = (string)a["element"],
				["chatTimeStamp"] = (long?)a["chat_time_stamp"] ?? store.Now.ToUnixTimeMilliseconds(), ["donations"] = new JArray()
			};
			requests.Add(request);
			p.NextBoosterRequest = store.Now.AddSeconds(GuildRule("secondsBetweenBoosterCardRequests", 28800));
			return new JObject { ["id"] = request["id"], ["success"] = true };
		}

		// A booster card of the requested element, at most maxGiftRarity, moves from the donor to the request; the
		// donor earns the rarity's gift points.
		JObject DonateBooster(PlayerState p, JObject g, bool mine, string requestId, string boosterId)
		{
			JObject request = mine ? ((JArray)g["boosterCardRequests"]).OfType<JObject>().FirstOrDefault(r => (string)r["id"] == requestId) : null;
			JObject card = content.Find(boosterId);
			JObject feeders = p.Map("feederCards");
			int rarity = Array.IndexOf(Rarities, Content.EnumName(card?["rarity"], Rarities));
			int maxRarity = Array.IndexOf(Rarities, Content.EnumName(GuildConfig["maxGiftRarity"], Rarities));
			bool ok = request != null && (string)request["playerId"] != p.Id && card != null && ((int?)feeders[boosterId] ?? 0) > 0
				&& rarity <= maxRarity && p.DonationsMade < GuildRule("maxBoosterDonationsPerInterval", 5)
				&& ((JArray)request["donations"]).Count < GuildRule("numberOfBoostersToRequest", 5);
			if (!ok)
				return Success(false);
			feeders[boosterId] = (int)feeders[boosterId] - 1;
			p.DonationsMade++;
			((JArray)request["donations"]).Add(new JObject { ["playerId"] = p.Id, ["boosterId"] = boosterId, ["collected"] = false });
			JArray points = GuildConfig["giftPointsPerRarity"] as JArray;
			Member(g, p.Id)["giftPoints"] = GiftPoints(g, p.Id) + (points != null && rarity >= 0 && rarity < points.Count ? (int)points[rarity] : 0);
			return Success(true);
		}

		// The requester takes every donation not yet collected; a request fully donated and collected closes.
		JObject CollectDonations(PlayerState p, JObject g, bool mine)
		{
			JArray cards = new JArray();
			foreach (JObject request in mine ? ((JArray)g["boosterCardRequests"]).OfType<JObject>().Where(r => (string)r["playerId"] == p.Id).ToList() : new List<JObject>())
			{
				foreach (JObject d in ((JArray)request["donations"]).OfType<JObject>().Where(d => (bool?)d["collected"] != true))
				{
					d["collected"] = true;
					Count(p, "feederCards", (string)d["boosterId"], 1);
					cards.Add(d["boosterId"]);
				}
				if (((JArray)request["donations"]).Count >= GuildRule("numberOfBoostersToRequest", 5))
					request.Remove();
			}
			return new JObject { ["success"] = mine, ["boosters"] = cards };
		}
		#endregion
	}
}
