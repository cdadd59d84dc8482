// Stand-in for the game's server (not available here): quest completion with its rewards (the quest's own,
// a finished chapter's, a daily quest's subcategory containers) and the day's set of daily quests.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Commands
	{
		static readonly string[] QuestCategories = { "Uncategorised", "Evolution", "BuildTeam", "Gauntlet", "PowerUpTeam", "HeroUnlockAbility", "HeroChallenge", "Explore", "Removed", "Achievement", "AmethystTrials", "Guilds", "Bounty", "DailyQuestEasy", "DailyQuestHard" };
		static readonly string[] QuestSubcategories = { "CompleteDungeons", "CompleteEliteDungeons", "CompleteGauntletDungeons", "WinArenaBattles", "DispatchBounties", "CompleteBounties", "DonateBoostersGuild", "RequestBoostersGuild", "LevelUpCards", "UseGoldHouse", "ActivateBonusLoot", "ActivateDoubleLoot", "PlayGuildWarBattles", "OpenFreePack", "RaidDungeons", "CompleteAll" };

		internal static string QuestCategory(JObject quest) => Content.EnumName(quest?["questCategory"], QuestCategories);

		// Only an active quest whose objectives are all done (stored progress up to each one's quantity, as
		// Quest.Complete reads it; a complete-all objective's is the day's other easy quests, as DailyQuestsUI sets
		// it) completes, once: its Reward components are given; a regular quest that ends a chapter also gives the
		// chapter's; a daily quest gives its subcategory's reward containers.
		JObject CompleteQuest(PlayerState p, string id)
		{
			JObject reply = new JObject { ["activatedQuests"] = new JArray() };
			JObject quest = content.Find(id);
			if (id == null || !(p.Map("activeQuests")[id] is JObject active) || quest == null)
				return reply;
			int Needed(JObject o) => (string)o["$type"] == "ObjectiveCompleteAllDailyQuests" ? ((p.Map("dailyQuests")["easyQuests"] as JArray)?.Count ?? 0) - 1 : (int?)o["quantity"] ?? 1;
			if (content.Siblings(id).Any(x => ((string)x["$type"]).StartsWith("Objective") && ((int?)active["objectives"]?[Content.IdOf(x["configId"])]?["progress"] ?? 0) < Needed(x)))
				return new JObject { ["success"] = false };
			p.Map("activeQuests").Remove(id);
			AddOnce(p.List("completedQuests"), id);
			GiveSiblingRewards(p, id);
			string category = QuestCategory(quest);
			if (category == "DailyQuestEasy" || category == "DailyQuestHard")
			{
				string sub = Content.EnumName(quest["questSubcategory"], QuestSubcategories);
				JObject set = (store.DailyQuestsConfig?["rewards"] as JArray)?.OfType<JObject>().FirstOrDefault(x => Content.EnumName(x["subcategory"], QuestSubcategories) == sub);
				List<string> containers = content.RefIds(set?["rewards"]);
				containers.ForEach(c => GiveContainer(p, c));
				reply["dailyQuestRewards"] = new JArray(containers);
				reply["randomRewardIds"] = new JArray();
			}
			else if (category != "Achievement")
			{
				int done = p.List("completedQuests").Count(x => QuestCategory(content.Find((string)x)) is string c && c != "Achievement" && c != "DailyQuestEasy" && c != "DailyQuestHard");
				int total = 0;
				foreach (string chapter in content.RefIds(content.FindOfType("QuestManager")?["chapters"]).OrderBy(c => (int?)content.Find(c)?["index"] ?? 0))
				{
					total += (int?)content.Find(chapter)?["quests"] ?? 0;
					if (done == total)
						GiveSiblingRewards(p, chapter);
				}
			}
			return reply;
		}

		void GiveSiblingRewards(PlayerState p, string id)
		{
			foreach (JObject reward in content.Siblings(id).Where(x => (string)x["$type"] == "Reward"))
				GiveReward(p, Content.IdOf(reward["configId"]), 1f, 1);
		}
	}

	public partial class Store
	{
		public JObject DailyQuestsConfig => content.FindOfType("DailyQuests");

		// Each UTC day a player who has met the requirement gets the configured daily quests (up to the
		// rules' counts, in config order) as active quests; the last day's set is dropped.
		public void RefreshDailyQuests(PlayerState p)
		{
			JObject config = DailyQuestsConfig;
			string requirement = content.RefId(config?["onboardingStepRequirement"]);
			if (config == null || (bool?)config["dailyQuestsActive"] == false || (requirement != null && !p.List("completedOnboardingSteps").Any(x => (string)x == requirement)))
				return;
			JObject d = p.Map("dailyQuests");
			long today = Now.ToUnixTimeSeconds() / 86400;
			if ((long?)d["day"] != today)
			{
				JArray completed = p.List("completedQuests");
				foreach (string old in ((d["easyQuests"] as JArray ?? new JArray()).Concat(d["hardQuests"] as JArray ?? new JArray())).Select(x => (string)x).ToList())
				{
					p.Map("activeQuests").Remove(old);
					completed.Where(x => (string)x == old).ToList().ForEach(x => x.Remove());
				}
				List<JObject> pool = content.RefIds(config["quests"]).Select(id => content.Find(id)).Where(q => q != null).ToList();
				JArray easy = new JArray(pool.Where(q => Commands.QuestCategory(q) == "DailyQuestEasy").Take(content.Rule("dailyQuests.easy", 3)).Select(q => Content.IdOf(q["configId"])));
				JArray hard = new JArray(pool.Where(q => Commands.QuestCategory(q) == "DailyQuestHard").Take(content.Rule("dailyQuests.hard", 1)).Select(q => Content.IdOf(q["configId"])));
				foreach (string id in easy.Concat(hard).Select(x => (string)x))
					p.Map("activeQuests")[id] = new JObject { ["objectives"] = new JObject(), ["Seen"] = false, ["configId"] = id };
				d["day"] = today;
				d["easyQuests"] = easy;
				d["hardQuests"] = hard;
			}
			d["secondsToNextDailyQuests"] = SecondsToMidnight;
		}
	}
}
