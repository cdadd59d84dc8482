// Stand-in for the game's server (not available here): the gauntlet (Doom Tower) — attempts, runs through the
// floors of the current event, banked rewards and best scores.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Commands
	{
		JObject GauntletState(PlayerState p)
		{
			return new JObject
			{
				["attemptsLeft"] = content.Rule("gauntlet.attempts", 3), ["eventAttempts"] = new JObject(), ["secondsToMoreAttempts"] = -1,
				["completedFloors"] = new JArray(), ["maxScores"] = new JObject(), ["floorRewards"] = new JArray(), ["secondsToCooldown"] = 0,
				["totalGauntetRoomsEntered"] = 0, ["totalGauntletRoomsWon"] = 0, ["currentEvent"] = null
			};
		}
	}
}
