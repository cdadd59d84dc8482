// Stand-in for the game's server (not available here): the gauntlet (Doom Tower) — daily attempts, one run per
// event through the rooms of a floor, the rewards it gathers (given on a win or a bank, a consolation on a loss),
// revives and extra attempts paid in gems, best scores and completed floors.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class PlayerState
	{
		public int GauntletAttemptsUsed, GauntletRoomsEntered, GauntletRoomsWon;
		public DateTime GauntletDay;
		// The run of each event: the client's attempt data as this server keeps it.
		public readonly Dictionary<string, JObject> GauntletRuns = new Dictionary<string, JObject>();
		public readonly List<int> GauntletFloorsDone = new List<int>();
		public readonly Dictionary<int, int> GauntletBest = new Dictionary<int, int>();
	}

	public partial class Commands
	{
		JObject GauntletConfig => content.Find("cfg-gauntlet") ?? new JObject();
		string GauntletEventId => (string)content.Rules.SelectToken("gauntlet.event");
		int GauntletDaily => (int?)GauntletConfig["dailyAttempts"] ?? content.Rule("gauntlet.attempts", 3);

		// Attempts come back at UTC midnight.
		void RefreshGauntlet(PlayerState p)
		{
			if (p.GauntletDay != store.Now.UtcDateTime.Date)
			{
				p.GauntletDay = store.Now.UtcDateTime.Date;
				p.GauntletAttemptsUsed = 0;
			}
		}

		JObject GauntletState(PlayerState p)
		{
			RefreshGauntlet(p);
			int left = Math.Max(0, GauntletDaily - p.GauntletAttemptsUsed);
			return new JObject
			{
				["attemptsLeft"] = left, ["secondsToMoreAttempts"] = store.SecondsToMidnight,
				["eventAttempts"] = new JObject(p.GauntletRuns.Select(r => new JProperty(r.Key, r.Value.DeepClone()))),
				["completedFloors"] = new JArray(p.GauntletFloorsDone), ["maxScores"] = new JObject(p.GauntletBest.Select(b => new JProperty(b.Key.ToString(), b.Value))),
				["floorRewards"] = new JArray(), ["secondsToCooldown"] = 0, ["totalGauntetRoomsEntered"] = p.GauntletRoomsEntered,
				["totalGauntletRoomsWon"] = p.GauntletRoomsWon, ["currentEvent"] = GauntletEventId
			};
		}

		JObject GauntletFloor(string eventId, int floor)
		{
			JArray floors = content.Find(eventId)?["floors"] as JArray;
			return floors != null && floor >= 0 && floor < floors.Count ? floors[floor] as JObject : null;
		}

		// The fixed rewards of a room of a floor (floorRewards of the gauntlet config), or of the floor's failure.
		List<string> GauntletRewards(int floor, int room)
		{
			JArray floors = GauntletConfig["floorRewards"] as JArray;
			JObject f = floors != null && floor >= 0 && floor < floors.Count ? floors[floor] as JObject : null;
			string id = room < 0 ? content.RefId(f?["failureRewards"]) : content.RefIds(f?["roomRewards"]).ElementAtOrDefault(room);
			return content.RefIds(content.Find(id)?["fixedRewards"]);
		}

		JObject ExecuteGauntlet(PlayerState p, string cmd, JObject a)
		{
			if (!cmd.StartsWith("gauntlet_"))
				return null;
			RefreshGauntlet(p);
			JObject sent = a["attempt_data"] as JObject;
			string eventId = (string)sent?["eventId"] ?? (string)a["event"];
			p.GauntletRuns.TryGetValue(eventId ?? string.Empty, out JObject run);
			bool inProgress = run != null && (string)run["state"] == "InProgress";
			switch (cmd)
			{
				case "gauntlet_buy_attempt":
				{
					int cost = (int?)GauntletFloor(GauntletEventId, (int?)a["floorIdx"] ?? 0)?["gemCost"] ?? 0;
					if (p.Int("gems") < cost)
						return new JObject { ["success"] = false };
					p.Add("gems", -cost);
					p.Add("totalGemsSpent", cost);
					p.GauntletAttemptsUsed--;
					return new JObject { ["success"] = true };
				}
				case "gauntlet_enter":
				{
					int floor = (int?)sent?["floorIdx"] ?? 0;
					// A floor opens at its fame level, once the floor below it is done.
					bool open = p.Int("fameLevel") >= ((int?)GauntletFloor(eventId, floor)?["fameLevelRequired"] ?? 0) && (floor == 0 || p.GauntletFloorsDone.Contains(floor - 1));
					if (inProgress || eventId != GauntletEventId || GauntletFloor(eventId, floor) == null || !open || p.GauntletAttemptsUsed >= GauntletDaily)
						return new JObject { ["success"] = false };
					p.GauntletAttemptsUsed++;
					p.GauntletRoomsEntered++;
					long now = store.Now.ToUnixTimeMilliseconds();
					p.GauntletRuns[eventId] = new JObject
					{
						["eventId"] = eventId, ["floorIdx"] = floor, ["roomIdx"] = 0, ["state"] = "InProgress", ["gemAttempt"] = sent["gemAttempt"],
						["archetypes"] = new JArray(Owned(p, sent["archetypes"])), ["archetypeHealthValues"] = sent["archetypeHealthValues"]?.DeepClone() ?? new JArray(),
						["timeStamp"] = now, ["completedFloors"] = new JArray(p.GauntletFloorsDone), ["accumulatedRewards"] = new JArray(), ["accumulatedRewardElements"] = new JArray()
					};
					return new JObject { ["success"] = true, ["time_stamp"] = now };
				}
				case "gauntlet_room_complete":
				{
					if (!inProgress)
						return new JObject { ["success"] = false, ["accumulated_rewards"] = new JArray() };
					int floor = (int)run["floorIdx"], room = (int)run["roomIdx"];
					foreach (string id in GauntletRewards(floor, room))
						((JArray)run["accumulatedRewards"]).Add(id);
					run["roomIdx"] = room + 1;
					run["archetypeHealthValues"] = sent["archetypeHealthValues"]?.DeepClone() ?? run["archetypeHealthValues"];
					p.GauntletRoomsWon++;
					p.GauntletBest[floor] = Math.Max(p.GauntletBest.TryGetValue(floor, out int best) ? best : 0, room + 1);
					return new JObject { ["success"] = true, ["accumulated_rewards"] = run["accumulatedRewards"].DeepClone(), ["elements"] = new JArray() };
				}
				case "gauntlet_win":
				case "gauntlet_bank":
				{
					int rooms = ((JArray)GauntletFloor(eventId, (int?)run?["floorIdx"] ?? -1)?["rooms"])?.Count ?? 0;
					bool ok = inProgress && (cmd == "gauntlet_bank" || (int)run["roomIdx"] >= rooms);
					JArray rewards = ok ? (JArray)run["accumulatedRewards"].DeepClone() : new JArray();
					foreach (string id in rewards.Select(x => (string)x))
						GiveReward(p, id, 1f, 1);
					if (ok && cmd == "gauntlet_win" && !p.GauntletFloorsDone.Contains((int)run["floorIdx"]))
						p.GauntletFloorsDone.Add((int)run["floorIdx"]);
					if (ok)
					{
						// The run's completed floors open the next floor on the client.
						run["completedFloors"] = new JArray(p.GauntletFloorsDone);
						EndRun(run);
					}
					return new JObject { ["success"] = ok, ["rewards"] = rewards, ["elements"] = new JArray() };
				}
				case "gauntlet_lose":
					if (inProgress)
					{
						run["state"] = "Lost";
						run["archetypeHealthValues"] = sent["archetypeHealthValues"]?.DeepClone() ?? run["archetypeHealthValues"];
					}
					return new JObject { ["success"] = inProgress };
				case "gauntlet_revive":
				{
					int cost = (int?)GauntletFloor(eventId, (int?)run?["floorIdx"] ?? -1)?["gemCost"] ?? 0;
					bool ok = run != null && (string)run["state"] == "Lost" && p.Int("gems") >= cost;
					if (ok)
					{
						p.Add("gems", -cost);
						p.Add("totalGemsSpent", cost);
						run["state"] = "InProgress";
						run["archetypeHealthValues"] = sent["archetypeHealthValues"]?.DeepClone() ?? run["archetypeHealthValues"];
					}
					return new JObject { ["success"] = ok };
				}
				case "gauntlet_confirm_lose":
				{
					bool ok = run != null && (string)run["state"] == "Lost";
					List<string> rewards = ok ? GauntletRewards((int)run["floorIdx"], -1) : new List<string>();
					foreach (string id in rewards)
						GiveReward(p, id, 1f, 1);
					if (ok)
						EndRun(run);
					return new JObject { ["success"] = ok, ["rewards"] = new JArray(rewards), ["elements"] = new JArray() };
				}
				case "gauntlet_reset":
					if (run != null)
						EndRun(run);
					return new JObject { ["success"] = run != null };
			}
			return null;
		}

		static void EndRun(JObject run)
		{
			run["state"] = "NotStarted";
			run["roomIdx"] = 0;
			run["accumulatedRewards"] = new JArray();
			run["accumulatedRewardElements"] = new JArray();
		}
	}
}
