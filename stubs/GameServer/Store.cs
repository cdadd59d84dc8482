// Stand-in for the game's server (not available here): the in-memory players, devices and sessions,
// each player's profile in the shape Player.Deserialize reads, and the timers computed from the clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class PlayerState
	{
		public string Id;
		public string DeviceId;
		public string SessionKey;
		public int NumSessions;
		public JObject Profile;
		// Start of the stamina point being refilled (or the moment stamina last reached the maximum).
		public DateTimeOffset StaminaSince;
		public string Language;
		public string KongregateId;
		public bool Rated;
		public int Rating, Regenerations, Heartbeats;
		// The rating prompt put off ("later"): how often, and the last time.
		public int RatingLaters;
		public DateTimeOffset RatingLaterAt;
		public string Feedback;
		public int VipPoints;
		public int ArenaScore, ArenaStamina;
		public int GoldTransactions;
		public long GoldTransactionsPeriod;
		public DateTimeOffset LastHeartbeat;
		// The campaign dungeon entered and not left yet: sequence, dungeon, difficulty, cost paid.
		public JObject OpenDungeon;
		// The heroes of the last fight (kill_enemy), whose experience the dungeon's completion adds to.
		public List<string> FightTeam;
		// The players who reported this one for cheating in a fight.
		public JArray CheatReports = new JArray();
		public ShopState Shop = new ShopState();
		// Replies already given, by packet id, so a packet sent again is not applied twice.
		public readonly Dictionary<string, JArray> Replies = new Dictionary<string, JArray>();
		public readonly Queue<string> ReplyOrder = new Queue<string>();

		public int Int(string key) => (int?)Profile[key] ?? 0;
		public void Add(string key, int amount) => Profile[key] = Int(key) + amount;
		public JArray List(string key) => Profile[key] as JArray ?? (JArray)(Profile[key] = new JArray());
		public JObject Map(string key) => Profile[key] as JObject ?? (JObject)(Profile[key] = new JObject());
		public JObject Archetype(string id) => List("archetypes").OfType<JObject>().FirstOrDefault(a => (string)a["id"] == id);
	}

	public partial class Store
	{
		readonly Content content;
		readonly Func<DateTimeOffset> clock;
		readonly Dictionary<string, PlayerState> players = new Dictionary<string, PlayerState>();
		readonly Dictionary<string, List<string>> devices = new Dictionary<string, List<string>>();
		readonly Dictionary<string, string> socialAccounts = new Dictionary<string, string>();
		readonly Dictionary<string, List<JObject>> guildMessages = new Dictionary<string, List<JObject>>();

		public Store(Content content, Func<DateTimeOffset> clock)
		{
			this.content = content;
			this.clock = clock;
		}

		public DateTimeOffset Now => clock();

		// The players, their devices and social accounts, the guilds and their chat, the guild wars' events and
		// schedule, kept in a file between runs.
		public void Save(string path)
		{
			File.WriteAllText(path, JsonConvert.SerializeObject(new { players, devices, socialAccounts, guilds = Guilds, guildMessages, guildWarEvents = GuildWarEvents, guildWarsSince = GuildWarsSince }));
		}

		public void Load(string path)
		{
			if (!File.Exists(path))
				return;
			JObject saved = JObject.Parse(File.ReadAllText(path));
			foreach (var p in saved["players"].ToObject<Dictionary<string, PlayerState>>())
				players[p.Key] = p.Value;
			foreach (var d in saved["devices"].ToObject<Dictionary<string, List<string>>>())
				devices[d.Key] = d.Value;
			foreach (var a in saved["socialAccounts"].ToObject<Dictionary<string, string>>())
				socialAccounts[a.Key] = a.Value;
			foreach (var g in saved["guilds"]?.ToObject<Dictionary<string, JObject>>() ?? new Dictionary<string, JObject>())
				Guilds[g.Key] = g.Value;
			foreach (var m in saved["guildMessages"]?.ToObject<Dictionary<string, List<JObject>>>() ?? new Dictionary<string, List<JObject>>())
				guildMessages[m.Key] = m.Value;
			foreach (var e in saved["guildWarEvents"]?.ToObject<Dictionary<string, JObject>>() ?? new Dictionary<string, JObject>())
				GuildWarEvents[e.Key] = e.Value;
			GuildWarsSince = saved["guildWarsSince"]?.ToObject<DateTimeOffset?>();
		}
		public IEnumerable<PlayerState> Players => players.Values;
		public int MaxStamina => content.Rule("maxStamina", 20);
		public int StaminaRefillSeconds => Math.Max(1, content.Rule("staminaRefillSeconds", 300));

		public PlayerState Get(string id) => id != null && players.TryGetValue(id, out PlayerState p) ? p : null;

		public List<string> PlayersOfDevice(string deviceId)
		{
			return deviceId != null && devices.TryGetValue(deviceId, out List<string> ids) ? ids : new List<string>();
		}

		// A new player made from content/server/new-player.json, owned by the device.
		public PlayerState NewPlayer(string deviceId, string name)
		{
			PlayerState p = new PlayerState { Id = Guid.NewGuid().ToString("N"), DeviceId = deviceId, Profile = (JObject)content.NewPlayer.DeepClone() };
			p.Profile["id"] = p.Id;
			p.Profile["name"] = name ?? string.Empty;
			p.StaminaSince = Now;
			p.ArenaStamina = content.Rule("arena.stamina", 5);
			players[p.Id] = p;
			if (!devices.TryGetValue(deviceId, out List<string> ids))
				devices[deviceId] = ids = new List<string>();
			ids.Add(p.Id);
			return p;
		}

		public string NewSession(PlayerState p)
		{
			p.SessionKey = Guid.NewGuid().ToString("N");
			p.NumSessions++;
			p.LastHeartbeat = Now;
			return p.SessionKey;
		}

		// The player whose current session key this is, or null.
		public PlayerState BySession(string playerId, string sessionKey)
		{
			PlayerState p = Get(playerId);
			return p != null && !string.IsNullOrEmpty(sessionKey) && p.SessionKey == sessionKey ? p : null;
		}

		public void Associate(string userId, string deviceId) => socialAccounts[userId] = deviceId;
		public string DeviceOfSocialAccount(string userId) => userId != null && socialAccounts.TryGetValue(userId, out string d) ? d : null;

		public List<JObject> GuildMessages(string guildId)
		{
			if (string.IsNullOrEmpty(guildId))
				return new List<JObject>();
			if (!guildMessages.TryGetValue(guildId, out List<JObject> list))
				guildMessages[guildId] = list = new List<JObject>();
			return list;
		}

		// The full profile (own or another player's), with stamina and daily login brought up to now.
		public JObject Profile(PlayerState p)
		{
			RefreshStamina(p);
			RefreshDailyLogin(p);
			RefreshDailyQuests(p);
			return p.Profile;
		}

		#region Stamina
		// One point comes back every StaminaRefillSeconds until MaxStamina.
		public void RefreshStamina(PlayerState p)
		{
			DateTimeOffset now = Now;
			int stamina = p.Int("stamina");
			if (stamina >= MaxStamina)
			{
				p.StaminaSince = now;
			}
			else
			{
				long gained = (long)((now - p.StaminaSince).TotalSeconds / StaminaRefillSeconds);
				stamina = (int)Math.Min(MaxStamina, stamina + gained);
				p.StaminaSince = stamina >= MaxStamina ? now : p.StaminaSince.AddSeconds(gained * StaminaRefillSeconds);
			}
			p.Profile["stamina"] = stamina;
			p.Profile["secondsToMoreStamina"] = SecondsToMoreStamina(p);
		}

		public int SecondsToMoreStamina(PlayerState p)
		{
			if (p.Int("stamina") >= MaxStamina)
				return -1;
			return Math.Max(0, StaminaRefillSeconds - (int)(Now - p.StaminaSince).TotalSeconds);
		}

		// Adds (or with a negative amount takes) stamina; the refill timer starts when it drops below the maximum.
		public void AddStamina(PlayerState p, int amount)
		{
			RefreshStamina(p);
			int before = p.Int("stamina");
			p.Profile["stamina"] = before + amount;
			if (before >= MaxStamina || before + amount >= MaxStamina)
				p.StaminaSince = Now;
			p.Profile["secondsToMoreStamina"] = SecondsToMoreStamina(p);
		}
		#endregion

		#region Daily login
		public int DaysPerMonth
		{
			get
			{
				return Math.Max(2, (int?)DailyLoginConfig?["numDaysPerMonth"] ?? 30);
			}
		}

		// One reward per UTC day for DaysPerMonth - 1 days, then the month's wildcard; a new month starts
		// the day after the wildcard is claimed.
		public void RefreshDailyLogin(PlayerState p)
		{
			JObject d = p.Map("dailyLogin");
			int days = DaysPerMonth;
			long now = Now.ToUnixTimeSeconds(), today = now / 86400 * 86400;
			bool newDay = ((long?)d["loginPreviousReward"] ?? 0) < today;
			JArray claimed = d["claimedDailyRewards"] as JArray ?? (JArray)(d["claimedDailyRewards"] = new JArray());
			JArray wildcards = d["claimedWildcards"] as JArray ?? (JArray)(d["claimedWildcards"] = new JArray());
			int month = (int?)d["currentMonth"] ?? 0;
			if (newDay && wildcards.Any(x => (int)x == month))
			{
				month++;
				claimed.Clear();
			}
			bool wildcardClaimed = wildcards.Any(x => (int)x == month);
			bool canCollect = claimed.Count >= days - 1 ? !wildcardClaimed : newDay;
			d["currentMonth"] = month;
			d["currentDay"] = canCollect ? Math.Min(claimed.Count, days - 1) : wildcardClaimed ? days - 1 : Math.Max(0, claimed.Count - 1);
			d["dailyRewards"] = new JArray(Enumerable.Range(0, days).Select(i => (object)(i < claimed.Count)));
			d["monthlyRewards"] = new JArray(Enumerable.Range(0, month + 1).Select(m => (object)wildcards.Any(x => (int)x == m)));
			d["canCollectReward"] = canCollect;
			d["secondsToNextDailyBonus"] = canCollect ? 0 : today + 86400 - now;
		}

		public JObject DailyLoginConfig => content.FindOfType("DailyLogin");
		#endregion

		// Seconds from now to the next UTC midnight.
		public int SecondsToMidnight => (int)(86400 - Now.ToUnixTimeSeconds() % 86400);
	}
}
