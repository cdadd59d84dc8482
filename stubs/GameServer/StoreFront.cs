// Stand-in for the game's server (not available here): the store. The items for sale are the StoreItems of
// content; gems, fragments and free-pack timers are charged and the item's own reward containers given; VIP time,
// subscriptions and rewarded-video counts are kept per player. There is no billing service or ad network here:
// no receipt is valid and no video is ever confirmed (only the VIP skip counts).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public class SubscriptionState
	{
		public string Id;
		public DateTimeOffset Until, NextCollection;
	}

	public class ShopState
	{
		// Timed offers run from the moment the player is first shown them.
		public Dictionary<string, DateTimeOffset> OfferStart = new Dictionary<string, DateTimeOffset>();
		public Dictionary<string, int> Bought = new Dictionary<string, int>();
		public Dictionary<string, DateTimeOffset> NextFree = new Dictionary<string, DateTimeOffset>();
		public Dictionary<string, DateTimeOffset> Surfaced = new Dictionary<string, DateTimeOffset>();
		public Dictionary<string, List<DateTimeOffset>> Videos = new Dictionary<string, List<DateTimeOffset>>();
		public List<SubscriptionState> Subscriptions = new List<SubscriptionState>();
		public DateTimeOffset VipUntil;
		public int VipTotalSeconds;
	}

	public class StoreFront
	{
		[Flags]
		enum State { Available = 1, Expires = 2, Discounted = 4, Limited = 8, Free = 16 }

		static readonly string[] PurchaseTypes = { "Gems", "Fragments", "IAP", "Free" };
		static readonly string[] PlacementActions = { "ReduceFreePackTime", "EnableCampaignPremiumRewards" };

		readonly Store store;
		readonly Content content;
		readonly Action<string> log;
		readonly Commands commands;

		public StoreFront(Store store, Content content, Action<string> log, Commands commands)
		{
			this.store = store;
			this.content = content;
			this.log = log;
			this.commands = commands;
		}

		public JObject Execute(PlayerState p, string cmd, JObject a)
		{
			switch (cmd)
			{
				case "store_item_purchase":
					return Purchase(p, (string)a["item_id"], (string)a["type"], (int?)a["amount"] ?? 1, (int?)a["extra"] ?? 0);
				case "surface_store_item":
					p.Shop.Surfaced[(string)a["item_id"] ?? string.Empty] = store.Now;
					return new JObject();
				case "collect_subscription":
					return CollectSubscription(p, (string)a["id"]);
				default:
					return WatchVideo(p, (string)a["placement"]);
			}
		}

		// The v1/player/shop reply.
		public JObject List(PlayerState p)
		{
			JArray items = new JArray(content.AllOfType("StoreItem").Select(i => Offer(p, i)).Where(o => o != null));
			return new JObject { ["storeItems"] = items, ["serverTimeSeconds"] = store.Now.ToUnixTimeSeconds(), ["advertising"] = Advertising(p), ["vip"] = Vip(p) };
		}

		#region Items
		static JObject Part(List<JObject> parts, string type) => parts.FirstOrDefault(x => (string)x["$type"] == type);

		static JObject PurchaseData(JObject item, string type) => (item["purchaseData"] as JArray)?.OfType<JObject>().FirstOrDefault(d => Content.EnumName(d["type"], PurchaseTypes) == type);

		int Limit(string id) => (int?)content.Rules["shop"]?["limits"]?[id] ?? 0;

		// The item as the player sees it now, or null when it is not on sale (its time is over).
		JObject Offer(PlayerState p, JObject item)
		{
			string id = Content.IdOf(item["configId"]);
			List<JObject> parts = content.Siblings(id);
			DateTimeOffset now = store.Now;
			JObject duration = Part(parts, "StoreItemDuration"), discount = Part(parts, "Discount"), surfacing = Part(parts, "StoreItemSurfacing");
			if ((duration != null || discount != null) && !p.Shop.OfferStart.ContainsKey(id))
				p.Shop.OfferStart[id] = now;
			int since = p.Shop.OfferStart.TryGetValue(id, out DateTimeOffset start) ? (int)(now - start).TotalSeconds : 0;
			State state = State.Available;
			int total = 0, left = 0, discountLeft = 0, amountLeft = 0, toFree = 0;
			if (duration != null)
			{
				total = (int)((double?)duration["totalSeconds"] ?? 0);
				left = Math.Max(0, total - since);
				if (left == 0)
					return null;
				state |= State.Expires;
			}
			if (discount != null && (discountLeft = Math.Max(0, (int)((double?)discount["totalSeconds"] ?? 0) - since)) > 0)
				state |= State.Discounted;
			if (Limit(id) > 0)
			{
				state |= State.Limited;
				p.Shop.Bought.TryGetValue(id, out int bought);
				amountLeft = Math.Max(0, Limit(id) - bought);
			}
			if (PurchaseData(item, "Free") != null)
			{
				state |= State.Free;
				toFree = p.Shop.NextFree.TryGetValue(id, out DateTimeOffset next) ? Math.Max(0, (int)Math.Ceiling((next - now).TotalSeconds)) : 0;
			}
			bool surface = surfacing != null && ((state & State.Limited) == 0 || amountLeft > 0)
				&& (!p.Shop.Surfaced.TryGetValue(id, out DateTimeOffset shown) || (now - shown).TotalSeconds >= ((double?)surfacing["totalSeconds"] ?? 0));
			return new JObject
			{
				["id"] = id, ["secondsLeft"] = left, ["totalSeconds"] = total, ["discountSecondsLeft"] = discountLeft, ["amountLeft"] = amountLeft,
				["secondsToNextFree"] = toFree, ["surface"] = surface, ["state"] = (int)state, ["bonusContent"] = new JArray(), ["bestItems"] = new JArray()
			};
		}

		static JObject Refused(string why) => new JObject
		{
			["gems"] = 0, ["fragments"] = 0, ["quantity"] = 0, ["added_cards"] = new JArray(), ["added_feeders"] = new JArray(), ["added_wildcards"] = new JArray(), ["error"] = why
		};

		JObject Purchase(PlayerState p, string id, string type, int amount, int extra)
		{
			if (type == "IAP")
				return new JObject { ["valid"] = false, ["duplicate_transaction"] = false, ["retry"] = false, ["error"] = "no billing service here: the receipt can't be checked" };
			JObject item = content.Find(id);
			JObject offer = item == null || (string)item["$type"] != "StoreItem" ? null : Offer(p, item);
			JObject data = offer == null ? null : PurchaseData(item, type);
			if (data == null)
				return Refused("not on sale for " + type);
			State state = (State)(int)offer["state"];
			if ((state & State.Limited) != 0 && (int)offer["amountLeft"] < 1)
				return Refused("sold out");
			amount = Math.Max(1, amount);
			extra = Math.Max(0, extra);
			string currency = type == "Free" ? null : type.ToLowerInvariant();
			int cost = 0;
			if (type == "Free")
			{
				if ((int)offer["secondsToNextFree"] > 0)
					return Refused("not free yet");
				amount = 1;
				extra = 0;
			}
			else
			{
				bool discounted = type == "Gems" && (state & State.Discounted) != 0;
				cost = (discounted ? (int?)Part(content.Siblings(id), "Discount")["discountedCost"] ?? 0 : (int?)data["cost"] ?? 0) * amount;
				if (p.Int(currency) < cost)
					return Refused("not enough " + currency);
				p.Add(currency, -cost);
				p.Add(currency == "gems" ? "totalGemsSpent" : "totalFragmentsSpent", cost);
			}
			if (type == "Free")
				p.Shop.NextFree[id] = store.Now.AddSeconds((int?)data["collectionPeriodSeconds"] ?? 0);
			if ((state & State.Limited) != 0)
				p.Shop.Bought[id] = (p.Shop.Bought.TryGetValue(id, out int n) ? n : 0) + 1;
			JArray cards = new JArray(), feeders = new JArray(), wildcards = new JArray();
			for (int i = 0; i < amount + extra; i++)
			{
				(JArray c, JObject f, JObject w) = Give(p, content.Siblings(id));
				cards.Add(c);
				feeders.Add(f);
				wildcards.Add(w);
			}
			return new JObject
			{
				["gems"] = currency == "gems" ? cost : 0, ["fragments"] = currency == "fragments" ? cost : 0, ["quantity"] = amount + extra,
				["added_cards"] = cards, ["added_feeders"] = feeders, ["added_wildcards"] = wildcards
			};
		}

		// One copy of the item's contents: its reward containers, and the VIP time of its own rewards.
		(JArray, JObject, JObject) Give(PlayerState p, List<JObject> parts)
		{
			JArray cards = new JArray();
			JObject feeders = new JObject(), wildcards = new JObject();
			foreach (JObject c in parts.Where(x => (string)x["$type"] == "RewardContainer"))
			{
				int quantity = (int?)c["quantity"] ?? 1;
				switch (Content.EnumName(c["type"], Commands.ContainerTypes))
				{
					case "Reward":
						GiveReward(p, content.RefId(c["basicReward"]), quantity);
						break;
					case "Card":
					case "OnDemandCard":
						string card = content.RefId(c["card"]) ?? content.RefId(c["onDemandCard"]);
						for (int i = 0; i < quantity && card != null; i++)
						{
							JObject added = Commands.NewCard(card, store.Now.ToUnixTimeSeconds());
							p.List("cards").Add(added);
							cards.Add(added.DeepClone());
						}
						break;
					case "FeederCard":
					case "Wildcard":
						bool feeder = Content.EnumName(c["type"], Commands.ContainerTypes) == "FeederCard";
						string prize = content.RefId(c[feeder ? "feederCard" : "wildcard"]);
						JObject counts = p.Map(feeder ? "feederCards" : "wildcards"), added_to = feeder ? feeders : wildcards;
						counts[prize] = ((int?)counts[prize] ?? 0) + quantity;
						added_to[prize] = ((int?)added_to[prize] ?? 0) + quantity;
						break;
					default:
						log?.Invoke("[GameServer] store reward container of type " + c["type"] + " is not given by the server");
						break;
				}
			}
			foreach (JObject r in parts.Where(x => (string)x["$type"] == "Reward" && Content.EnumName(x["rewardType"], Commands.RewardTypes) == "VIPTime"))
				AddVip(p, (int?)r["baseAmountOffset"] ?? 0);
			return (cards, feeders, wildcards);
		}

		void GiveReward(PlayerState p, string id, int times)
		{
			JObject r = content.Find(id);
			if (r != null && Content.EnumName(r["rewardType"], Commands.RewardTypes) == "VIPTime")
				AddVip(p, ((int?)r["baseAmountOffset"] ?? 0) * times);
			else
				commands.GiveReward(p, id, 1f, times);
		}
		#endregion

		#region VIP, subscriptions, videos
		void AddVip(PlayerState p, int seconds)
		{
			DateTimeOffset from = p.Shop.VipUntil > store.Now ? p.Shop.VipUntil : store.Now;
			p.Shop.VipUntil = from.AddSeconds(seconds);
			p.Shop.VipTotalSeconds = (int)(p.Shop.VipUntil - store.Now).TotalSeconds;
		}

		public bool VipActive(PlayerState p) => p.Shop.VipUntil > store.Now;

		// The level reached with the points earned and the points left over, as VIP.AddPoints counts them from 0 with
		// the VIP config's pointsToNextLevel (the last entry is never spent).
		public (int, int) VipLevel(PlayerState p)
		{
			List<int> costs = content.FindOfType("VIP")?["pointsToNextLevel"]?.ToObject<List<int>>() ?? new List<int>();
			int level = 0, points = p.VipPoints;
			while (level < costs.Count - 1 && points >= costs[level])
				points -= costs[level++];
			return (level, points);
		}

		JObject Vip(PlayerState p) => new JObject
		{
			["level"] = VipLevel(p).Item1, ["points"] = VipLevel(p).Item2, ["seconds_left"] = VipActive(p) ? (int)(p.Shop.VipUntil - store.Now).TotalSeconds : 0,
			["total_seconds"] = p.Shop.VipTotalSeconds
		};

		// The login reply's "subscriptions": the ones still running.
		public JArray Subscriptions(PlayerState p)
		{
			DateTimeOffset now = store.Now;
			return new JArray(p.Shop.Subscriptions.Where(s => s.Until > now).Select(s => new JObject
			{
				["id"] = s.Id, ["collect"] = s.NextCollection <= now, ["secondsLeft"] = (int)(s.Until - now).TotalSeconds,
				["secondsToNextCollection"] = Math.Max(0, (int)(s.NextCollection - now).TotalSeconds),
				["maxStaminaBonusPercentage"] = (int?)content.Find(s.Id)?["maxStaminaBonusPercentage"] ?? 0
			}));
		}

		JObject CollectSubscription(PlayerState p, string id)
		{
			DateTimeOffset now = store.Now;
			SubscriptionState s = p.Shop.Subscriptions.FirstOrDefault(x => x.Id == id && x.Until > now);
			JObject config = content.Find(id);
			if (s == null || config == null || s.NextCollection > now)
				return new JObject { ["success"] = false };
			string container = content.RefId(config["collectionReward"]);
			JObject c = content.Find(container);
			if (c != null)
				GiveReward(p, content.RefId(c["basicReward"]), (int?)c["quantity"] ?? 1);
			s.NextCollection = now.AddSeconds(Math.Max(1, (double?)config["collectionIntervalSeconds"] ?? 86400));
			return new JObject { ["success"] = true, ["reward_container_id"] = container };
		}

		List<JObject> Placements => (content.FindOfType("Advertising")?["placements"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

		// Views of a placement inside its cap interval.
		List<DateTimeOffset> Views(PlayerState p, JObject placement)
		{
			string name = (string)placement["name"];
			if (!p.Shop.Videos.TryGetValue(name, out List<DateTimeOffset> views))
				p.Shop.Videos[name] = views = new List<DateTimeOffset>();
			views.RemoveAll(v => (store.Now - v).TotalSeconds >= ((double?)placement["capIntervalSeconds"] ?? 0));
			return views;
		}

		JObject Advertising(PlayerState p)
		{
			JObject left = new JObject(), seconds = new JObject();
			foreach (JObject placement in Placements)
			{
				List<DateTimeOffset> views = Views(p, placement);
				int cap = (int?)placement["cap"] ?? 0;
				left[(string)placement["name"]] = Math.Max(0, cap - views.Count);
				seconds[(string)placement["name"]] = views.Count < cap || views.Count == 0 ? 0 : (long)(views.Min().AddSeconds((double?)placement["capIntervalSeconds"] ?? 0) - store.Now).TotalSeconds;
			}
			return new JObject { ["views_left"] = left, ["seconds_left"] = seconds };
		}

		JObject WatchVideo(PlayerState p, string name)
		{
			JObject placement = Placements.FirstOrDefault(x => (string)x["name"] == name);
			if (placement == null || !VipActive(p))
				return new JObject { ["success"] = false, ["error"] = placement == null ? "unknown placement" : "no video was confirmed (no ad network here)" };
			List<DateTimeOffset> views = Views(p, placement);
			if (views.Count >= ((int?)placement["cap"] ?? 0))
				return new JObject { ["success"] = false, ["error"] = "no views left" };
			views.Add(store.Now);
			string pack = (string)placement["freePackId"] ?? (string)placement["freePack"];
			if (Content.EnumName(placement["action"], PlacementActions) == "ReduceFreePackTime" && pack != null && p.Shop.NextFree.TryGetValue(pack, out DateTimeOffset next))
				p.Shop.NextFree[pack] = next.AddSeconds(-((double?)placement["durationIntervalSeconds"] ?? 0));
			return new JObject { ["success"] = true };
		}
		#endregion
	}
}
