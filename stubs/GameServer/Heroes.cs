// Stand-in for the game's server (not available here): the hero and card commands (hire, train, talents,
// card upgrade, evolution, fusion, recycling, material crafting), computed from the content's configs.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Commands
	{
		/// <summary>
		/// Dispatches hero and card command names to handlers that check and change the player's
		/// JSON state and return a JObject with a success flag, or null for any other command name.
		/// Costs, experience thresholds and level caps come from content configs through
		/// LevelValue, a curve of base plus b times level plus a times level squared. Gold goes
		/// through Pay, which refuses when the balance is short and otherwise also adds to
		/// totalGoldSpent. The handlers run their checks before Pay and change state only after it
		/// succeeds. Removing a card also takes its id out of every hero's decks.
		/// </summary>
		static readonly string[] Rarities = { "Common", "Uncommon", "Rare", "SuperRare", "Legendary" };
		static readonly string[] Elements = { "Neutral", "Fire", "Water", "Earth", "Light", "Dark" };

		// null: not a hero or card command.
		JObject ExecuteHeroes(PlayerState p, string cmd, JObject a)
		{
			switch (cmd)
			{
				case "hire_archetype":
					return HireArchetype(p, (JObject)a["archetype"], a["cards"] as JArray);
				case "train_archetype":
					return TrainArchetype(p, (string)a["archetype"]);
				case "upgrade_ability":
					return UpgradeAbility(p, (string)a["archetype"], (string)a["ability"]);
				case "upgrade_card":
					return UpgradeCard(p, (string)a["card"], a["feeder_cards"] as JArray, a["cards"] as JArray);
				case "evolve_card":
					return EvolveCard(p, (string)a["card"]);
				case "fuse_duplicate_card":
					return FuseDuplicateCard(p, (string)a["card_id"], (string)a["duplicate_id"], (bool?)a["using_duplicate"] ?? true, (string)a["perk"]);
				case "recycle_duplicate_card":
					return RecycleDuplicateCard(p, (string)a["duplicate"]);
				case "craft_material":
					return CraftMaterial(p, Content.EnumName(a["crafting_type"], "Material", "Wildcard"), (string)a["material_id"], (int?)a["amount"] ?? 1);
			}
			return null;
		}

		// A LevelUpDataWithBaseIntValue at a level: base + b per level + a per level squared.
		static int LevelValue(JToken data, int level)
		{
			JToken curve = data?["levelUpData"];
			float a = (float?)curve?["a"] ?? 0, b = (float?)curve?["b"] ?? 0;
			return (int)(((int?)data?["baseValue"] ?? 0) + b * level + a * level * level);
		}

		JObject Config(string type) => content.FindOfType(type) ?? new JObject();

		bool Pay(PlayerState p, int gold)
		{
			if (p.Int("gold") < gold)
				return false;
			p.Add("gold", -gold);
			p.Add("totalGoldSpent", gold);
			return true;
		}

		int Material(PlayerState p, string id) => id == null ? 0 : (int?)p.Map("craftingMaterials")[id] ?? 0;

		#region Heroes
		JObject HireArchetype(PlayerState p, JObject archetype, JArray cards)
		{
			int owned = p.List("archetypes").Count, cost = LevelValue(Config("ArchetypeManager")["archetypeHireCost"], owned);
			// The next hire's fame level requirement is indexed by the heroes owned, as HireHeroUI reads it.
			int fame = (int?)Config("ArchetypeManager")["archetypeHireFameLevelRequirements"]?.ElementAtOrDefault(owned) ?? 0;
			if (archetype == null || p.Archetype((string)archetype["id"]) != null || fame > p.Int("fameLevel") || !Pay(p, cost))
				return new JObject { ["success"] = false };
			return AddArchetype(p, archetype, cards);
		}

		// Fills the hero's experience to its next level (the train cost is what is missing of it), up to the
		// level cap of the player's fame.
		JObject TrainArchetype(PlayerState p, string id)
		{
			JObject hero = p.Archetype(id), config = content.Find(id);
			int level = (int?)hero?["level"] ?? 0, experience = (int?)hero?["experience"] ?? 0;
			int cap = ArchetypeLevelCap(p);
			JToken levels = config?["experienceLevels"];
			int next = LevelValue(levels, level);
			int cost = (int)Math.Ceiling((1f - (float)experience / next) * LevelValue(Config("ArchetypeManager")["archetypeTrainCost"], level));
			if (hero == null || config == null || level >= cap || !Pay(p, cost))
				return new JObject { ["success"] = false };
			hero["level"] = level + 1;
			hero["experience"] = 0;
			hero["skillPoints"] = ((int?)hero["skillPoints"] ?? 0) + 1;
			return new JObject { ["success"] = true, ["gold"] = cost, ["level"] = level + 1 };
		}

		int ArchetypeLevelCap(PlayerState p) => LevelValue(content.Fields("session/Player", "Player")["archetypeLevelCaps"], p.Int("fameLevel"));

		// Adds experience to a hero, levelling it up as Archetype.Experience does: at the level cap of the player's
		// fame the experience stops at the next level's cost.
		void AddHeroExperience(PlayerState p, JObject hero, int amount)
		{
			JToken levels = content.Find((string)hero["id"])?["experienceLevels"];
			int level = (int?)hero["level"] ?? 0, experience = ((int?)hero["experience"] ?? 0) + amount;
			while (levels != null && LevelValue(levels, level) > 0 && experience >= LevelValue(levels, level))
			{
				if (level >= ArchetypeLevelCap(p))
				{
					experience = LevelValue(levels, level);
					break;
				}
				experience -= LevelValue(levels, level);
				level++;
				hero["skillPoints"] = ((int?)hero["skillPoints"] ?? 0) + 1;
			}
			hero["level"] = level;
			hero["experience"] = experience;
		}

		// Adds fame, raising the fame level by the Player config's fameLevels up to fameLevelCap, as Player.Fame does.
		void AddFame(PlayerState p, int amount)
		{
			JObject player = content.Fields("session/Player", "Player");
			int cap = (int?)player["fameLevelCap"] ?? 0;
			p.Add("fame", amount);
			while (p.Int("fameLevel") < cap && LevelValue(player["fameLevels"], p.Int("fameLevel")) > 0 && p.Int("fame") >= LevelValue(player["fameLevels"], p.Int("fameLevel")))
			{
				p.Add("fame", -LevelValue(player["fameLevels"], p.Int("fameLevel")));
				p.Add("fameLevel", 1);
			}
		}

		JObject UpgradeAbility(PlayerState p, string archetype, string id)
		{
			JObject hero = p.Archetype(archetype), ability = content.Find(id);
			JObject levels = hero?["abilityLevels"] as JObject ?? (hero == null ? new JObject() : (JObject)(hero["abilityLevels"] = new JObject()));
			int level = (int?)levels[id] ?? -1;
			int gold = LevelValue(ability?["upgradeGoldCosts"], level + 1), materials = LevelValue(ability?["upgradeMaterialCosts"], level + 1);
			string material = content.RefId(ability?["craftingMaterial"]);
			bool owned = hero != null && content.RefIds(content.Find(archetype)?["abilities"]).Contains(id);
			if (!owned || (int?)hero["skillPoints"] <= 0 || level + 1 >= ((int?)ability["numLevels"] ?? 0) || Material(p, material) < materials || !Pay(p, gold))
				return new JObject { ["success"] = false, ["gold_cost"] = 0, ["material_cost"] = 0 };
			Count(p, "craftingMaterials", material, -materials);
			levels[id] = level + 1;
			hero["skillLevel"] = ((int?)hero["skillLevel"] ?? 0) + 1;
			hero["skillPoints"] = (int)hero["skillPoints"] - 1;
			return new JObject { ["success"] = true, ["gold_cost"] = gold, ["material_cost"] = materials };
		}
		#endregion

		#region Cards
		// The card's level within its evolution counted over all earlier evolutions (CardManager.GetComputedCardLevel).
		int CardExperienceToNext(JObject config, int evolution, int level)
		{
			JArray totals = Config("CardManager")["totalLevels"] as JArray ?? new JArray();
			int computed = totals.Take(evolution).Sum(x => (int)x) + Math.Min(level, evolution < totals.Count ? (int)totals[evolution] - 1 : level);
			return LevelValue(config["experienceLevels"], computed);
		}

		int CardTotalLevels(int evolution)
		{
			JArray totals = Config("CardManager")["totalLevels"] as JArray ?? new JArray();
			return evolution >= 0 && evolution < totals.Count ? (int)totals[evolution] : 0;
		}

		bool CardCanLevelUp(JObject card, JObject config)
		{
			int evolution = (int?)card["evolutionLevel"] ?? 0, level = (int?)card["level"] ?? 0;
			return (bool?)config["heroDeckCard"] == true && (CardTotalLevels(evolution) - 1 > level || CardExperienceToNext(config, evolution, level) > (int?)card["experience"]);
		}

		// The experience a card gives when fed to target (Card.GetExperienceFeedValue).
		int CardFeedValue(JObject feeder, JObject target)
		{
			JObject config = content.Find((string)feeder["configId"]), targetConfig = content.Find((string)target["configId"]);
			string element = Content.EnumName(config["CardElement"], Elements);
			float factor = element != "Neutral" && element == Content.EnumName(targetConfig?["CardElement"], Elements) ? (float?)Config("CardManager")["MatchingCardElementFeederScalar"] ?? 1 : 1;
			int evolution = (bool?)config["heroDeckCard"] == true ? (int?)feeder["evolutionLevel"] ?? 0 : -1;
			int level = (int?)feeder["level"] ?? 0;
			return (int)((LevelValue(config["experienceFeedLevels"], CardTotalLevels(evolution) - 1) * Math.Max(evolution, 0) + LevelValue(config["experienceFeedLevels"], level)) * factor);
		}

		// Feeds boosters and spare cards to the card: their experience is added (levelling it up as the client
		// does) and their feeding cost is paid.
		JObject UpgradeCard(PlayerState p, string id, JArray feederIds, JArray cardIds)
		{
			JObject card = FindCard(p, id);
			JObject config = card == null ? null : content.Find((string)card["configId"]);
			JObject boosters = p.Map("feederCards");
			List<string> feeders = (feederIds ?? new JArray()).Select(x => (string)x).ToList();
			List<JObject> spares = (cardIds ?? new JArray()).Select(x => FindCard(p, (string)x)).ToList();
			bool enough = feeders.GroupBy(x => x).All(g => ((int?)boosters[g.Key] ?? 0) >= g.Count());
			if (config == null || !enough || spares.Any(x => x == null || x == card) || !CardCanLevelUp(card, config))
				return new JObject { ["success"] = false };
			int experience = 0, gold = 0;
			foreach (string f in feeders)
			{
				JObject booster = content.Find(f);
				float value = (int?)booster?["baseValue"] ?? 0;
				JToken element = booster?["elementalMultipliers"]?[Content.EnumName(config["CardElement"], Elements)];
				JToken kind = booster?["classMultipliers"]?[Content.EnumName(config["archetypeClass"], "Melee", "Ranged", "Magic")];
				experience += (int)Math.Floor(value * ((float?)element ?? 1) * ((float?)kind ?? 1));
				gold += (int?)booster?["feedingCost"] ?? 0;
			}
			foreach (JObject spare in spares)
			{
				experience += CardFeedValue(spare, card);
				gold += LevelValue(content.Find((string)spare["configId"])?["goldFeedingCostLevels"], (int?)spare["level"] ?? 0);
			}
			if (!Pay(p, gold))
				return new JObject { ["success"] = false };
			feeders.ForEach(f => Count(p, "feederCards", f, -1));
			foreach (JObject spare in spares)
				RemoveCard(p, spare);
			AddCardExperience(card, experience);
			return new JObject { ["success"] = true, ["gold"] = gold, ["level"] = card["level"], ["experience"] = card["experience"] };
		}

		// Adds experience to a card, levelling it up (or, taken away, down) as Card.Experience does.
		void AddCardExperience(JObject card, int amount)
		{
			JObject config = card == null ? null : content.Find((string)card["configId"]);
			if (config == null)
				return;
			int exp = ((int?)card["experience"] ?? 0) + amount, lvl = (int?)card["level"] ?? 0, evo = (int?)card["evolutionLevel"] ?? 0;
			card["experience"] = exp;
			while (CardCanLevelUp(card, config) && exp >= CardExperienceToNext(config, evo, lvl))
			{
				exp -= CardExperienceToNext(config, evo, lvl);
				card["level"] = ++lvl;
				card["experience"] = exp;
			}
			while (lvl > 0 && exp < 0)
			{
				card["level"] = --lvl;
				exp += CardExperienceToNext(config, evo, lvl);
				card["experience"] = exp;
			}
		}

		static void RemoveCard(PlayerState p, JObject card)
		{
			string id = (string)card["id"];
			card.Remove();
			foreach (JObject hero in p.List("archetypes").OfType<JObject>())
				foreach (JArray deck in (hero["decks"] as JArray ?? new JArray()).OfType<JArray>())
					deck.Where(x => (string)x == id).ToList().ForEach(x => x.Remove());
		}

		// A maxed card evolves for the Evolution config's gold and materials (neutral and of its element).
		JObject EvolveCard(PlayerState p, string id)
		{
			JObject card = FindCard(p, id);
			JObject config = card == null ? null : content.Find((string)card["configId"]);
			JObject evolution = Config("Evolution");
			int evo = (int?)card?["evolutionLevel"] ?? 0;
			if (config == null || evo >= 4 || CardCanLevelUp(card, config))
				return new JObject { ["success"] = false, ["materials"] = new JObject() };
			int rarity = Array.IndexOf(Rarities, Content.EnumName(config["CardRarity"], Rarities));
			int element = Array.IndexOf(Elements, Content.EnumName(config["CardElement"], Elements));
			JToken need = evolution["evoLevelRequirements"]?[evo]?["requirements"]?[rarity];
			JToken materials = evolution["materialsForEvolution"]?[evo]?["materials"];
			string neutral = content.RefId(materials?[0]), elemental = content.RefId(materials?[element]);
			int neutralCount = (int?)need?["neutralMaterials"] ?? 0, elementalCount = (int?)need?["elementalMaterials"] ?? 0;
			JObject used = new JObject();
			foreach (var (material, count) in new[] { (neutral, neutralCount), (elemental, elementalCount) })
				if (material != null && count > 0)
					used[material] = ((int?)used[material] ?? 0) + count;
			if (need == null || used.Properties().Any(m => Material(p, m.Name) < (int)m.Value) || !Pay(p, (int?)need["gold"] ?? 0))
				return new JObject { ["success"] = false, ["materials"] = new JObject() };
			foreach (JProperty m in used.Properties())
				Count(p, "craftingMaterials", m.Name, -(int)m.Value);
			card["evolutionLevel"] = evo + 1;
			card["level"] = 0;
			card["experience"] = 0;
			return new JObject { ["success"] = true, ["materials"] = used };
		}

		// One more card (a duplicate, or a wildcard of its rarity) spent on one perk of the card.
		JObject FuseDuplicateCard(PlayerState p, string cardId, string sourceId, bool duplicate, string perk)
		{
			JObject card = FindCard(p, cardId);
			JObject source = duplicate && sourceId != cardId ? FindCard(p, sourceId) : null;
			if (card == null || (string)content.Find(perk)?["$type"] != "PerkActivator" || (duplicate ? source == null || (string)source["configId"] != (string)card["configId"] : ((int?)p.Map("wildcards")[sourceId] ?? 0) <= 0))
				return new JObject { ["success"] = false, ["totalCardsUsed"] = 0 };
			if (duplicate)
				RemoveCard(p, source);
			else
				Count(p, "wildcards", sourceId, -1);
			JObject used = card["numCardsUsedForPerkUpgrade"] as JObject ?? (JObject)(card["numCardsUsedForPerkUpgrade"] = new JObject());
			used[perk] = ((int?)used[perk] ?? 0) + 1;
			return new JObject { ["success"] = true, ["totalCardsUsed"] = used[perk] };
		}

		// A duplicate of a maxed card gives the CardFusion config's materials, boosters and gold of its rarity.
		JObject RecycleDuplicateCard(PlayerState p, string id)
		{
			JObject duplicate = FindCard(p, id);
			JObject config = duplicate == null ? null : content.Find((string)duplicate["configId"]);
			if (config == null)
				return new JObject { ["success"] = false, ["added_neutral_materials"] = null, ["added_elemental_materials"] = null, ["added_elemental_feeder_cards"] = null, ["added_gold"] = 0 };
			JObject fusion = Config("CardFusion");
			int rarity = Array.IndexOf(Rarities, Content.EnumName(config["CardRarity"], Rarities));
			int element = Array.IndexOf(Elements, Content.EnumName(config["CardElement"], Elements));
			JToken rewards = fusion["recyclingRewards"]?[rarity];
			string neutral = content.RefId(fusion["materialsForRecycling"]?[rarity]?["materials"]?[0]);
			string elemental = content.RefId(fusion["materialsForRecycling"]?[rarity]?["materials"]?[element]);
			string feeder = content.RefId(fusion["feederCardsForRecycling"]?[rarity]?["feederCards"]?[element]);
			int neutralCount = (int?)rewards?["neutralMaterials"] ?? 0, elementalCount = (int?)rewards?["elementalMaterials"] ?? 0;
			int feeders = (int?)rewards?["elementalFeederCards"] ?? 0, gold = (int?)rewards?["gold"] ?? 0;
			RemoveCard(p, duplicate);
			Count(p, "craftingMaterials", neutral, neutralCount);
			Count(p, "craftingMaterials", elemental, elementalCount);
			Count(p, "feederCards", feeder, feeders);
			p.Add("gold", gold);
			p.Add("totalGoldEarned", gold);
			return new JObject
			{
				["success"] = true, ["added_gold"] = gold,
				["added_neutral_materials"] = neutral == null ? null : new JObject { ["material"] = neutral, ["amount"] = neutralCount },
				["added_elemental_materials"] = elemental == null ? null : new JObject { ["material"] = elemental, ["amount"] = elementalCount },
				["added_elemental_feeder_cards"] = feeder == null ? null : new JObject { ["feeder_card"] = feeder, ["amount"] = feeders }
			};
		}

		// amount materials (or wildcards) made from the MaterialCrafting requirement's number of the kind one rarity
		// below, for its price.
		JObject CraftMaterial(PlayerState p, string type, string id, int amount)
		{
			bool wildcard = type == "Wildcard";
			JObject target = content.Find(id);
			string rarity = Content.EnumName(target?["rarity"], Rarities);
			JToken need = (Config("MaterialCrafting")[wildcard ? "wildcardCraftingRequirements" : "materialCraftingRequirements"] as JArray)?
				.FirstOrDefault(r => Content.EnumName(r["rarity"], Rarities) == rarity);
			string lower = Rarities[Math.Max(0, Array.IndexOf(Rarities, rarity) - 1)];
			JObject from = target == null ? null : content.AllOfType(wildcard ? "Wildcard" : "CraftingMaterial").FirstOrDefault(x => Content.EnumName(x["rarity"], Rarities) == lower
				&& (wildcard || Content.EnumName(x["element"], Elements) == Content.EnumName(target["element"], Elements) && x["materialType"]?.ToString() == target["materialType"]?.ToString()));
			string fromId = from == null ? null : Content.IdOf(from["configId"]);
			int count = ((int?)need?["numMaterialsRequired"] ?? 0) * amount, cost = ((int?)need?["baseCost"] ?? 0) * amount;
			string currency = Content.EnumName(need?["baseCurrency"], Currencies);
			string balance = currency.ToLowerInvariant();
			string map = wildcard ? "wildcards" : "craftingMaterials";
			if (need == null || fromId == null || amount <= 0 || ((int?)p.Map(map)[fromId] ?? 0) < count || p.Int(balance) < cost)
				return new JObject { ["success"] = false, ["materials"] = new JObject(), ["cost"] = 0, ["currency"] = currency };
			p.Add(balance, -cost);
			Count(p, map, fromId, -count);
			Count(p, map, id, amount);
			return new JObject { ["success"] = true, ["materials"] = new JObject { [fromId] = count }, ["cost"] = cost, ["currency"] = currency };
		}
		#endregion
	}
}
