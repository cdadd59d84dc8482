/*
 * Tracks an objective that is met when the last dungeon of a location sequence has the three-star
 * rating for the configured difficulty. OnRefreshLocationCompletion re-checks the player's stars
 * and adds one progress when the rating is there. Description names the location using a
 * difficulty-specific key, and Go opens the dungeon screen limited to that location's dungeons.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


public class ObjectiveCompleteLocation : ObjectiveBase
{
	[JsonProperty]
	[JsonConverter(typeof(ConfigResourceConverter))]
	public DungeonSequence location;

	[JsonProperty]
	[JsonConverter(typeof(StringEnumConverter))]
	public DungeonBase.EDungeonDifficulty difficulty;

	public override string Description
	{
		get
		{
			if (location)
			{
				// The key ends with the upper-cased difficulty name; for example, ELITE gives
				// OBJECTIVE_COMPLETE_LOCATION_ELITE.
				return string.Format(StringExtension.Localise("OBJECTIVE_COMPLETE_LOCATION_" + difficulty.ToString().ToUpper()), StringExtension.Localise(location.dungeonSequenceName));
			}
			return string.Empty;
		}
	}

	public int OnRefreshLocationCompletion()
	{
		if (location)
		{
			bool locationComplete = true;
			// A location with no dungeons counts as complete. Otherwise only the last dungeon is
			// checked, for THREE, ELITE_THREE or EPIC_THREE stars by difficulty; a difficulty
			// outside these three cases leaves it complete.
			if (location.dungeons.Count > 0)
			{
				switch (difficulty)
				{
				case DungeonBase.EDungeonDifficulty.NORMAL:
					if (!Singleton<Session>.Instance.Player.HasDungeonStar(location.dungeons[location.dungeons.Count - 1], DungeonManager.EDungeonStars.THREE))
					{
						locationComplete = false;
					}
					break;
				case DungeonBase.EDungeonDifficulty.ELITE:
					if (!Singleton<Session>.Instance.Player.HasDungeonStar(location.dungeons[location.dungeons.Count - 1], DungeonManager.EDungeonStars.ELITE_THREE))
					{
						locationComplete = false;
					}
					break;
				case DungeonBase.EDungeonDifficulty.EPIC:
					if (!Singleton<Session>.Instance.Player.HasDungeonStar(location.dungeons[location.dungeons.Count - 1], DungeonManager.EDungeonStars.EPIC_THREE))
					{
						locationComplete = false;
					}
					break;
				}
			}
			if (locationComplete)
			{
				AddProgress(1);
			}
		}
		return 0;
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(delegate
		{
			// With no location set, every dungeon passes the filter.
			SetUpTeam();
		}, (DungeonBase d, DungeonBase.EDungeonDifficulty diff) => !location || location.dungeons.Find((DungeonBase x) => x.Id == d.Id) != null);
	}
}
