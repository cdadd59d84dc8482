// Stand-in for the game's server (not available here): the packet commands of v1/packet/execute, each
// applied to the player's profile and answered with the "resp" object the client's validator reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Commands
	{
		internal static readonly string[] RewardTypes = { "Gold", "Gems", "ArchetypeExperience", "CardExperience", "Fame", "CraftingMaterial", "PitKey", "DungeonKey", "RaidKey", "Fragments", "VIPTime", "ArenaTrophies", "VIPPoints" };
		internal static readonly string[] ContainerTypes = { "Reward", "Card", "OnDemandCard", "FeederCard", "RandomRewardSet", "Wildcard" };
		static readonly string[] Currencies = { "Gold", "Gems", "Fragments" };
		static readonly string[] EnergyTypes = { "CampaignKey", "ArenaKey" };
		static readonly string[] Difficulties = { "NORMAL", "ELITE", "EPIC" };

		readonly Store store;
		readonly Content content;
		readonly Action<string> log;
		readonly Random random;

		public Commands(Store store, Content content, Action<string> log, Random random)
		{
			this.store = store;
			this.content = content;
			this.log = log;
			this.random = random;
			StoreFront = new StoreFront(store, content, log, this);
		}

		public StoreFront StoreFront { get; }

		public JObject Execute(PlayerState p, string cmd, JObject a)
		{
			a = a ?? new JObject();
			switch (cmd)
			{
				// Player.cs
				case "add_card":
					AddCard(p, (JObject)a["card"]);
					return new JObject();
				case "add_archetype":
					return AddArchetype(p, (JObject)a["archetype"], a["cards"] as JArray);
				case "swap_cards":
					return SwapCards(p, (string)a["archetype"], (int?)a["deck"] ?? 0, (string)a["old_card"], (string)a["new_card"]);
				case "equip_ability":
					return EquipAbility(p, (string)a["archetype"], (string)a["type"], (string)a["ability"]);
				case "set_team_order":
					p.Map("teamOrders")[(string)a["game_mode"]] = a["team"]?.DeepClone() ?? new JArray();
					return new JObject();
				case "set_class":
					p.Profile["currentClass"] = a["class"];
					return new JObject();
				case "add_feeder_cards":
					Count(p, "feederCards", (string)a["feeder_card"], (int?)a["quantity"] ?? 1);
					return new JObject();
				case "add_wildcards":
					Count(p, "wildcards", (string)a["wildcard"], (int?)a["quantity"] ?? 1);
					return new JObject();
				case "admin_gimme_stuff":
					return GimmeStuff(p);
				case "buy_energy_offer":
					return BuyEnergyOffer(p, (string)a["offer"]);
				case "add_dungeon_stars":
				{
					JObject stars = p.Map("dungeonStars");
					string dungeon = (string)a["dungeon"];
					stars[dungeon] = ((int?)stars[dungeon] ?? 0) | ((int?)a["stars"] ?? 0);
					return new JObject();
				}
				case "complete_dungeon":
					AddOnce(p.List("completedDungeons"), (string)a["dungeon"]);
					p.Add("totalCampaignDungeonsWon", 1);
					GiveRewards(p, a["rewards"], 1f, p.FightTeam ?? Ids(p.Map("teamOrders")["Campaign"]));
					return new JObject();
				case "give_dungeon_rewards":
					GiveRewards(p, a["rewards"], 1f, Ids(a["archetypes"]));
					return new JObject();
				case "introduce_location":
					AddOnce(p.List("introducedLocations"), (string)a["location"]);
					return new JObject();
				case "visit_location":
					AddOnce(p.List("visitedLocations"), (string)a["location"]);
					return new JObject();

				// Battle, dungeons, onboarding
				case "enter_dungeon_sequence":
					return EnterDungeon(p, a);
				case "leave_dungeon_sequence":
					return LeaveDungeon(p, a);
				case "kill_enemy":
					p.FightTeam = Ids(a["archetypes"]);
					GiveRewards(p, a["rewards"], (float?)a["factor"] ?? 1f, p.FightTeam);
					return new JObject();
				case "raid_dungeon":
				{
					int keys = Math.Min(1, p.Int("raidKeys"));
					p.Add("raidKeys", -keys);
					p.Add("totalRaidKeysSpent", keys);
					return new JObject { ["raidkeys"] = keys };
				}
				case "complete_onboarding_step":
					return CompleteOnboardingStep(p, a);
				case "set_card_as_viewed":
				{
					JObject card = FindCard(p, (string)(a["card"] is JObject sent ? sent["id"] : a["card"]));
					if (card != null)
						card["isNew"] = false;
					return new JObject();
				}
				case "set_deck":
					return SetDeck(p, (string)a["archetype"], (bool?)a["attack_deck"] ?? true, (int?)a["new_deck_index"] ?? 0);
				case "add_crafting_materials":
					Count(p, "craftingMaterials", (string)a["material"], (int?)a["quantity"] ?? 0);
					return new JObject();
				case "give_pit_key_reward":
				case "give_dungeon_key_reward":
					GiveReward(p, (string)a["reward"], 1f, 1);
					return new JObject();

				// Quests and daily login
				case "activate_quest":
				{
					string quest = (string)a["quest"];
					JObject active = p.Map("activeQuests");
					if (active[quest] == null && !p.List("completedQuests").Any(x => (string)x == quest))
						active[quest] = new JObject { ["objectives"] = new JObject(), ["Seen"] = false, ["configId"] = quest };
					return new JObject();
				}
				case "see_quest":
					if (p.Map("activeQuests")[(string)a["quest"]] is JObject seen)
						seen["Seen"] = true;
					return new JObject();
				case "add_quest_progress":
					return AddQuestProgress(p, (string)a["quest"], (string)a["objective"], (int?)a["progress"] ?? 0);
				case "complete_quest":
					return CompleteQuest(p, (string)a["quest"]);
				case "start_daily_login":
					store.RefreshDailyLogin(p);
					return new JObject { ["can_collect"] = p.Map("dailyLogin")["canCollectReward"] };
				case "claim_daily_reward":
					return ClaimDailyReward(p);
				case "claim_wildcard":
					return ClaimWildcard(p);

				// Store (StoreFront.cs)
				case "store_item_purchase":
				case "surface_store_item":
				case "collect_subscription":
				case "watch_incentivised_video":
					return StoreFront.Execute(p, cmd, a);

				// Gold conversion, profile, settings, chat
				case "convert_gems_to_gold":
					return ConvertGemsToGold(p, (string)a["mode"]);
				case "name_update":
					p.Profile["name"] = (string)a["name"] ?? string.Empty;
					return new JObject();
				case "set_language":
					p.Language = (string)a["language"];
					return new JObject();
				case "set_block_invites":
					p.Profile["blockInvites"] = (bool?)a["block"] ?? false;
					return new JObject();
				case "guild_send_chat_message":
					return SendChatMessage(p, (string)a["message"], (string)a["data"]);
				case "report_cheat":
				{
					PlayerState reported = store.Get((string)a["playerId"]);
					if (reported == null)
						return new JObject { ["success"] = false, ["error"] = "unknown player" };
					AddOnce(reported.CheatReports, p.Id);
					log?.Invoke("[GameServer] " + p.Id + " reported " + reported.Id + " (" + a["name"] + ") for cheating");
					return new JObject { ["success"] = true };
				}
			}
			JObject heroes = ExecuteHeroes(p, cmd, a);
			if (heroes != null)
				return heroes;
			JObject pvp = ExecutePvp(p, cmd, a);
			if (pvp != null)
				return pvp;
			JObject war = ExecuteGuildWar(p, cmd, a);
			if (war != null)
				return war;
			log?.Invoke("[GameServer] unknown command '" + cmd + "' " + a.ToString(Newtonsoft.Json.Formatting.None) + ": answered as a failure");
			return new JObject { ["success"] = false, ["error"] = "unknown command " + cmd };
		}

		#region Cards and heroes
		internal static JObject NewCard(string configId, long now)
		{
			return new JObject
			{
				["configId"] = configId, ["level"] = 0, ["experience"] = 0, ["id"] = Guid.NewGuid().ToString("N"), ["evolutionLevel"] = 0,
				["addedTime"] = now, ["isNew"] = true, ["perkProbabilitiesIncrease"] = new JObject(), ["numCardsUsedForPerkUpgrade"] = new JObject()
			};
		}

		static JObject FindCard(PlayerState p, string id)
		{
			return p.List("cards").Concat(p.List("duplicates")).OfType<JObject>().FirstOrDefault(c => (string)c["id"] == id);
		}

		static void AddCard(PlayerState p, JObject card)
		{
			if (card == null)
				return;
			card = (JObject)card.DeepClone();
			if (string.IsNullOrEmpty((string)card["id"]) || FindCard(p, (string)card["id"]) != null)
				card["id"] = Guid.NewGuid().ToString("N");
			p.List("cards").Add(card);
		}

		static JObject AddArchetype(PlayerState p, JObject archetype, JArray cards)
		{
			if (archetype == null || p.Archetype((string)archetype["id"]) != null)
				return new JObject { ["success"] = false };
			foreach (JObject card in (cards ?? new JArray()).OfType<JObject>())
			{
				if (FindCard(p, (string)card["id"]) == null)
					p.List("cards").Add(card.DeepClone());
			}
			p.List("archetypes").Add(archetype.DeepClone());
			return new JObject { ["success"] = true };
		}

		static JObject SwapCards(PlayerState p, string archetype, int deck, string oldCard, string newCard)
		{
			JArray decks = p.Archetype(archetype)?["decks"] as JArray;
			JArray cards = decks != null && deck >= 0 && deck < decks.Count ? decks[deck] as JArray : null;
			JToken slot = cards?.FirstOrDefault(x => (string)x == oldCard);
			if (slot == null || FindCard(p, newCard) == null)
				return new JObject { ["success"] = false };
			slot.Replace(newCard);
			return new JObject { ["success"] = true };
		}

		static JObject EquipAbility(PlayerState p, string archetype, string type, string ability)
		{
			JObject a = p.Archetype(archetype);
			if (a == null || type == null)
				return new JObject { ["success"] = false };
			JObject equipped = a["abilitiesEquipped"] as JObject ?? (JObject)(a["abilitiesEquipped"] = new JObject());
			if (ability == null)
				equipped.Remove(type);
			else
				equipped[type] = ability;
			return new JObject { ["success"] = true };
		}

		static JObject SetDeck(PlayerState p, string archetype, bool attack, int index)
		{
			JObject a = p.Archetype(archetype);
			int decks = (a?["decks"] as JArray)?.Count ?? 0;
			if (a == null || index < 0 || index >= decks)
				return new JObject { ["success"] = false };
			a[attack ? "attackDeckIndex" : "defenceDeckIndex"] = index;
			return new JObject { ["success"] = true };
		}

		static void Count(PlayerState p, string map, string id, int amount)
		{
			if (id == null)
				return;
			JObject counts = p.Map(map);
			counts[id] = ((int?)counts[id] ?? 0) + amount;
		}

		static void AddOnce(JArray list, string id)
		{
			if (id != null && !list.Any(x => (string)x == id))
				list.Add(id);
		}
		#endregion

		#region Rewards
		// team: the heroes a fight's experience goes to (null: every hero, as outside a fight).
		void GiveRewards(PlayerState p, JToken ids, float factor, List<string> team = null)
		{
			foreach (string id in content.RefIds(ids))
				GiveReward(p, id, factor, 1, team);
		}

		List<JObject> Heroes(PlayerState p, List<string> team)
		{
			return p.List("archetypes").OfType<JObject>().Where(h => team == null || team.Contains((string)h["id"])).ToList();
		}

		// A Reward from content: its configured amount (baseAmountOffset) of its type, times the count.
		internal void GiveReward(PlayerState p, string id, float factor, int times, List<string> team = null)
		{
			JObject r = content.Find(id);
			if (r == null)
			{
				log?.Invoke("[GameServer] reward '" + id + "' is not in content: not given");
				return;
			}
			int amount = ((int?)r["baseAmountOffset"] ?? 0) * times;
			switch (Content.EnumName(r["rewardType"], RewardTypes))
			{
				case "Gold":
					amount = (int)Math.Ceiling(amount * factor);
					p.Add("gold", amount);
					p.Add("totalGoldEarned", amount);
					break;
				case "Gems":
					p.Add("gems", amount);
					p.Add("totalGemsEarned", amount);
					break;
				case "Fame":
					AddFame(p, amount);
					break;
				case "ArchetypeExperience":
					Heroes(p, team).ForEach(h => AddHeroExperience(p, h, amount));
					break;
				case "CardExperience":
					foreach (JObject hero in Heroes(p, team))
						foreach (string card in Ids((hero["decks"] as JArray)?[(int?)hero["attackDeckIndex"] ?? 0]))
							AddCardExperience(FindCard(p, card), amount);
					break;
				case "CraftingMaterial":
					Count(p, "craftingMaterials", content.RefId(r["craftingMaterial"]), amount);
					break;
				case "PitKey":
					p.ArenaStamina += amount;
					break;
				case "DungeonKey":
					store.AddStamina(p, amount);
					break;
				case "RaidKey":
					p.Add("raidKeys", amount);
					p.Add("totalRaidKeysEarned", amount);
					break;
				case "Fragments":
					p.Add("fragments", amount);
					break;
				case "VIPPoints":
					p.VipPoints += amount;
					break;
				default:
					log?.Invoke("[GameServer] reward '" + id + "' of type " + r["rewardType"] + " is not kept by the server");
					break;
			}
		}

		// A RewardContainer from content; cards it gives are made here and returned for the client.
		JArray GiveContainer(PlayerState p, string id, int quantity = -1)
		{
			JArray added = new JArray();
			JObject c = content.Find(id);
			if (c == null)
			{
				log?.Invoke("[GameServer] reward container '" + id + "' is not in content: not given");
				return added;
			}
			quantity = quantity >= 0 ? quantity : (int?)c["quantity"] ?? 1;
			string type = Content.EnumName(c["type"], ContainerTypes);
			string field = type == "Reward" ? "basicReward" : type == "Card" ? "card" : type == "OnDemandCard" ? "onDemandCard" : type == "FeederCard" ? "feederCard" : "wildcard";
			string prize = content.RefId(c[field]) ?? (string)c["rewardId"];
			switch (type)
			{
				case "Reward":
					GiveReward(p, prize, 1f, quantity);
					break;
				case "Card":
				case "OnDemandCard":
					for (int i = 0; i < quantity && prize != null; i++)
					{
						JObject card = NewCard(prize, store.Now.ToUnixTimeSeconds());
						p.List("cards").Add(card);
						added.Add(card.DeepClone());
					}
					break;
				case "FeederCard":
					Count(p, "feederCards", prize, quantity);
					break;
				case "Wildcard":
					Count(p, "wildcards", prize, quantity);
					break;
				default:
					log?.Invoke("[GameServer] reward container '" + id + "' of type " + type + " is not given by the server");
					break;
			}
			return added;
		}

		JObject CompleteOnboardingStep(PlayerState p, JObject a)
		{
			string step = (string)a["onboarding_step"];
			JArray added = new JArray();
			JArray containers = new JArray();
			if (step != null && !p.List("completedOnboardingSteps").Any(x => (string)x == step))
			{
				p.List("completedOnboardingSteps").Add(step);
				GiveRewards(p, a["rewards"], 1f);
				foreach (string id in content.RefIds(a["reward_containers"]))
				{
					foreach (JToken card in GiveContainer(p, id))
						added.Add(card);
					containers.Add(id);
				}
			}
			return new JObject { ["addedcards"] = added, ["completeonboardingrewardcontainers"] = containers };
		}
		#endregion

		#region Dungeons and stamina
		// The dungeon's own cost when it overrides, else its sequence's cost for the difficulty; a cost
		// sent by the client wins.
		int DungeonCost(JObject a)
		{
			if (a["cost"] != null && a["cost"].Type == JTokenType.Integer)
				return (int)a["cost"];
			JObject dungeon = content.Find((string)a["dungeon"]);
			if (dungeon != null && (bool?)dungeon["overrideStaminaCost"] == true)
				return (int?)dungeon["staminaCost"] ?? 0;
			JObject sequence = content.Find((string)a["dungeon_sequence"]);
			if (sequence == null)
				log?.Invoke("[GameServer] dungeon sequence '" + a["dungeon_sequence"] + "' is not in content: cost 0");
			string difficulty = Content.EnumName(a["difficulty"], Difficulties);
			return (int?)sequence?[difficulty == "ELITE" ? "eliteStaminaCost" : difficulty == "EPIC" ? "epicStaminaCost" : "staminaCost"] ?? 0;
		}

		JObject EnterDungeon(PlayerState p, JObject a)
		{
			int cost = DungeonCost(a);
			store.RefreshStamina(p);
			if (p.Int("stamina") < cost)
				return new JObject { ["cost"] = 0, ["error"] = "not enough stamina", ["stamina"] = p.Int("stamina"), ["secondsToMoreStamina"] = store.SecondsToMoreStamina(p) };
			store.AddStamina(p, -cost);
			p.Add("totalCampaignDungeonsEntered", 1);
			p.OpenDungeon = new JObject { ["dungeon_sequence"] = a["dungeon_sequence"], ["dungeon"] = a["dungeon"], ["difficulty"] = a["difficulty"], ["cost"] = cost };
			return new JObject { ["cost"] = cost, ["stamina"] = p.Int("stamina"), ["secondsToMoreStamina"] = store.SecondsToMoreStamina(p) };
		}

		// Closes the entry; the stamina was paid on entering.
		JObject LeaveDungeon(PlayerState p, JObject a)
		{
			JObject open = p.OpenDungeon;
			bool same = open != null && (string)open["dungeon"] == (string)a["dungeon"];
			int cost = same ? (int)open["cost"] : DungeonCost(a);
			p.OpenDungeon = null;
			store.RefreshStamina(p);
			return new JObject { ["cost"] = cost, ["stamina"] = p.Int("stamina"), ["secondsToMoreStamina"] = store.SecondsToMoreStamina(p) };
		}

		// A refusal costs nothing (Player.BuyStamina takes the cost answered and fails when it is not the offer's).
		JObject BuyEnergyOffer(PlayerState p, string id)
		{
			JObject offer = content.Find(id);
			if (offer == null)
				return new JObject { ["cost"] = 0, ["stamina"] = p.Int("stamina"), ["error"] = "unknown offer" };
			int cost = (int?)offer["cost"] ?? 0;
			string currency = Content.EnumName(offer["currency"], Currencies).ToLowerInvariant();
			bool arena = Content.EnumName(offer["type"], EnergyTypes) == "ArenaKey";
			if (p.Int(currency) < cost)
				return new JObject { ["cost"] = 0, ["stamina"] = arena ? p.ArenaStamina : p.Int("stamina"), ["error"] = "not enough " + currency };
			p.Add(currency, -cost);
			p.Add(currency == "gold" ? "totalGoldSpent" : currency == "gems" ? "totalGemsSpent" : "totalFragmentsSpent", cost);
			if (arena)
				p.ArenaStamina += (int?)offer["amount"] ?? 0;
			else
				store.AddStamina(p, (int?)offer["amount"] ?? 0);
			string bonus = content.RefId(offer["bonusReward"]);
			if (bonus != null)
				GiveReward(p, bonus, 1f, 1);
			return new JObject { ["cost"] = cost, ["stamina"] = arena ? p.ArenaStamina : p.Int("stamina") };
		}

		JObject GimmeStuff(PlayerState p)
		{
			p.Add("gold", content.Rule("gimme.gold", 0));
			p.Add("gems", content.Rule("gimme.gems", 0));
			p.Add("fragments", content.Rule("gimme.fragments", 0));
			p.Add("raidKeys", content.Rule("gimme.raidKeys", 0));
			store.RefreshStamina(p);
			store.AddStamina(p, Math.Max(0, store.MaxStamina - p.Int("stamina")));
			return new JObject { ["gold"] = p.Int("gold"), ["gems"] = p.Int("gems"), ["fragments"] = p.Int("fragments"), ["raidKeys"] = p.Int("raidKeys"), ["stamina"] = p.Int("stamina") };
		}
		#endregion

		#region Quests, daily login, gold conversion, chat
		static JObject AddQuestProgress(PlayerState p, string quest, string objective, int progress)
		{
			if (!(p.Map("activeQuests")[quest] is JObject q) || objective == null)
				return new JObject { ["success"] = false };
			JObject objectives = q["objectives"] as JObject ?? (JObject)(q["objectives"] = new JObject());
			int before = (int?)objectives[objective]?["progress"] ?? 0;
			objectives[objective] = new JObject { ["configId"] = objective, ["progress"] = before + progress };
			return new JObject { ["success"] = true };
		}

		JObject ClaimDailyReward(PlayerState p)
		{
			store.RefreshDailyLogin(p);
			JObject d = p.Map("dailyLogin");
			JArray claimed = (JArray)d["claimedDailyRewards"];
			int day = claimed.Count, days = store.DaysPerMonth;
			if (!(bool)d["canCollectReward"] || day >= days - 1)
				return new JObject { ["is_special_reward"] = false, ["reward_container_id"] = null, ["seconds_to_next_daily_bonus"] = d["secondsToNextDailyBonus"] };
			JObject config = store.DailyLoginConfig;
			List<int> specialDays = config?["specialRewardDays"]?.ToObject<List<int>>() ?? new List<int>();
			List<string> special = content.RefIds(config?["specialRewards"] ?? config?["specialRewardIds"]);
			List<string> login = content.RefIds(config?["loginRewards"] ?? config?["loginRewardIds"]);
			int index = specialDays.IndexOf(day + 1);
			bool isSpecial = index >= 0 && index < special.Count;
			string id = isSpecial ? special[index] : login.Count > 0 ? login[day % login.Count] : null;
			claimed.Add(id);
			d["loginPreviousReward"] = store.Now.ToUnixTimeSeconds();
			if (id != null)
				GiveContainer(p, id);
			store.RefreshDailyLogin(p);
			return new JObject { ["is_special_reward"] = isSpecial, ["reward_container_id"] = id, ["seconds_to_next_daily_bonus"] = d["secondsToNextDailyBonus"] };
		}

		JObject ClaimWildcard(PlayerState p)
		{
			store.RefreshDailyLogin(p);
			JObject d = p.Map("dailyLogin");
			string id = content.RefId(store.DailyLoginConfig?["wildcardReward"]);
			if ((bool)d["canCollectReward"] && ((JArray)d["claimedDailyRewards"]).Count >= store.DaysPerMonth - 1)
			{
				((JArray)d["claimedWildcards"]).Add((int)d["currentMonth"]);
				d["loginPreviousReward"] = store.Now.ToUnixTimeSeconds();
				if (id != null)
					GiveContainer(p, id);
				store.RefreshDailyLogin(p);
			}
			return new JObject { ["wildcard_reward_id"] = id, ["seconds_to_next_daily_bonus"] = d["secondsToNextDailyBonus"] };
		}

		JObject GoldConfig => content.FindOfType("GoldConversion") ?? new JObject();
		int GoldRule(string name, int fallback) => (int?)GoldConfig[name] ?? fallback;

		// The gems of the day's n-th conversion (from 0): fixed, plus a rise per conversion made and per its square.
		int GoldConversionCost(int n) => GoldRule("gemCostFixed", 0) + GoldRule("gemCostCumulativeSingleMultiplier", 0) * n + GoldRule("gemCostCumulativeSquaredMultiplier", 0) * n * n;

		// The config's maxTransactions and the extra attempts of the player's VIP level.
		int MaxGoldConversions(PlayerState p)
		{
			JArray extra = content.FindOfType("VIP")?["extraGoldConversionAttempts"] as JArray;
			int level = StoreFront.VipLevel(p).Item1;
			return GoldRule("maxTransactions", 0) + (extra != null && level < extra.Count ? (int)extra[level] : 0);
		}

		// The reels' multipliers (keys of multiplierProbabilities), smallest first.
		List<int> GoldMultipliers => (GoldConfig["multiplierProbabilities"] as JObject)?.Properties().Select(x => int.Parse(x.Name)).OrderBy(x => x).ToList() ?? new List<int>();

		// The v1/player/goldconversion reply.
		public JObject GoldConversionState(PlayerState p)
		{
			RefreshGoldConversion(p);
			JObject reply = new JObject
			{
				["transactions"] = p.GoldTransactions, ["maxTransactions"] = MaxGoldConversions(p), ["seconds_to_refresh"] = SecondsToGoldRefresh,
				["gemCostSingle"] = GoldConversionCost(p.GoldTransactions), ["gemToGoldRatio"] = GoldRule("gemToGoldRatio", 0), ["multiUseMultiplier"] = GoldRule("multiUseMultiplier", 1)
			};
			int i = 0;
			foreach (int m in GoldMultipliers)
				reply["multipliers_" + i++] = m;
			return reply;
		}

		// Single: one reel of gold for the conversion's gems times gemToGoldRatio; multi: multiUseMultiplier reels for
		// that many times the gems. Reel i gets a multiplier with chanceOfMultiplier[i] percent (the last entry for
		// later reels), picked by the weights of multiplierProbabilities. The reply's gemCostSingle is the next cost.
		JObject ConvertGemsToGold(PlayerState p, string mode)
		{
			RefreshGoldConversion(p);
			int single = GoldConversionCost(p.GoldTransactions);
			int reels = mode == "multi" ? Math.Max(1, GoldRule("multiUseMultiplier", 1)) : 1;
			int cost = single * reels;
			JArray executions = new JArray();
			int gold = 0;
			if (p.Int("gems") >= cost && p.GoldTransactions < MaxGoldConversions(p))
			{
				JArray chances = GoldConfig["chanceOfMultiplier"] as JArray ?? new JArray();
				JObject weights = GoldConfig["multiplierProbabilities"] as JObject ?? new JObject();
				for (int i = 0; i < reels; i++)
				{
					int baseGold = single * GoldRule("gemToGoldRatio", 0);
					int chance = chances.Count == 0 ? 0 : (int)chances[Math.Min(i, chances.Count - 1)];
					int multi = 1;
					if (weights.Count > 0 && random.Next(100) < chance)
					{
						double pick = random.NextDouble() * weights.Properties().Sum(x => (double)x.Value);
						JProperty chosen = weights.Properties().SkipWhile(x => (pick -= (double)x.Value) >= 0).FirstOrDefault() ?? weights.Properties().Last();
						multi = int.Parse(chosen.Name);
					}
					executions.Add(new JObject { ["gold"] = baseGold, ["multi"] = multi });
					gold += baseGold * multi;
				}
				p.Add("gems", -cost);
				p.Add("totalGemsSpent", cost);
				p.Add("gold", gold);
				p.Add("totalGoldBought", gold);
				p.GoldTransactions++;
			}
			else
			{
				cost = 0;
			}
			return new JObject { ["gemCostSingle"] = GoldConversionCost(p.GoldTransactions), ["gold"] = gold, ["gems"] = cost, ["executions"] = executions, ["multi"] = mode == "multi" };
		}

		long GoldRefreshSeconds => Math.Max(1, GoldRule("transactionRefreshInterval", 86400));
		int SecondsToGoldRefresh => (int)(GoldRefreshSeconds - store.Now.ToUnixTimeSeconds() % GoldRefreshSeconds);

		// The conversions count within periods of transactionRefreshInterval seconds.
		public void RefreshGoldConversion(PlayerState p)
		{
			long period = store.Now.ToUnixTimeSeconds() / GoldRefreshSeconds;
			if (p.GoldTransactionsPeriod != period)
			{
				p.GoldTransactionsPeriod = period;
				p.GoldTransactions = 0;
			}
		}

		JObject SendChatMessage(PlayerState p, string message, string data)
		{
			string guild = (string)p.Profile["guildId"];
			if (string.IsNullOrEmpty(guild))
				guild = p.LeftGuild;
			p.LeftGuild = null;
			if (string.IsNullOrEmpty(guild))
				return new JObject { ["success"] = false };
			store.GuildMessages(guild).Add(new JObject
			{
				["id"] = Guid.NewGuid().ToString("N"), ["timestamp"] = store.Now.ToUnixTimeMilliseconds(), ["guildId"] = guild,
				["message"] = message ?? string.Empty, ["data"] = data ?? string.Empty, ["playerName"] = p.Profile["name"], ["playerId"] = p.Id
			});
			return new JObject { ["success"] = true };
		}
		#endregion
	}
}
