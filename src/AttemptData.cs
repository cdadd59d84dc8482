using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

/// <summary>
/// Runtime-data for a gauntlet event attempt
/// </summary>
public class AttemptData
{
	public List<string> accumulatedRewards = new List<string>();
	public List<string> accumulatedRewardElements = new List<string>();

	/// <summary>
	/// List of 1 or more archetypes being sent to battle
	/// </summary>
	public List<Archetype> archetypes = new List<Archetype>();

	public List<int> archetypeHealthValues = new List<int>();

	/// <summary>
	/// Id of the gauntlet event that this attempt is for.
	/// </summary>
	public string eventId = string.Empty;

	/// <summary>
	/// Which floor the attempt is currently on
	/// </summary>
	public int floorIdx;

	/// <summary>
	/// Gem or Crystal attempt
	/// </summary>
	public bool gemAttempt;

	/// <summary>
	/// Current room info
	/// </summary>
	public int roomIdx;

	/// <summary>
	/// The state that this attempt is in
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public Gauntlet.AttemptState state;

	/// <summary>
	/// Data representing the time that this state first came into being
	/// </summary>
	public long timeStamp;

	public List<int> completedFloors = new List<int>();

	/// <summary>
	/// The gauntlet event that this attempt is for.
	/// Note: this should NOT be serialised out as the id above should be enough
	/// </summary>
	GauntletEvent attemptEvent;

	public GauntletEvent AttemptEvent
	{
		get
		{
			return attemptEvent;
		}

		set
		{
			if (Gauntlet.DO_DEBUG)
			{
				Debug.Log(Gauntlet.LOG_PREFIX + "Attempt event for [" + eventId + "] changed" +
				" from [" + ((attemptEvent == null) ? "NULL" : attemptEvent.Id) + "]" +
				" to [" + ((value == null) ? "NULL" : value.Id) + "]");
			}

			attemptEvent = value;
		}
	}

	/// <summary>
	/// Whether the attempts state flags that this attempt is "in progress" or not
	/// </summary>
	public bool IsInProgress
	{
		get
		{
			// Any state other than NotStarted counts as in progress.
			return state != Gauntlet.AttemptState.NotStarted;
		}
	}

	public DungeonBase room
	{
		get
		{
			// Without a resolved event there is no room, so reads give null and writes are
			// ignored.
			if (AttemptEvent == null)
			{
				return null;
			}

			// Only roomIdx is clamped, so a roomIdx of 7 on a 3-room floor yields room 2; floorIdx
			// out of range still throws.
			return AttemptEvent.floors[floorIdx].rooms[Mathf.Clamp(roomIdx, 0, AttemptEvent.floors[floorIdx].rooms.Count - 1)];
		}

		set
		{
			if (AttemptEvent == null)
			{
				return;
			}

			// IndexOf returns -1 for a room not on the current floor; the getter then clamps that
			// to room 0.
			roomIdx = AttemptEvent.floors[floorIdx].rooms.IndexOf(value);
		}
	}

	/// <summary>
	/// Geneterates a serialisable copy of the data in this object
	/// </summary>
	public AttemptDataPersistence GetPersistence()
	{
		var persistence = new AttemptDataPersistence();

		persistence.floorIdx = floorIdx;

		foreach (var a in archetypes)
		{
			persistence.archetypes.Add(a != null ? a.Id : null);
		}

		foreach (var i in archetypeHealthValues)
		{
			persistence.archetypeHealthValues.Add(i);
		}

		persistence.roomIdx = roomIdx;
		persistence.gemAttempt = gemAttempt;
		persistence.timeStamp = timeStamp;
		persistence.eventId = eventId;
		persistence.state = state;

		for (var i = 0; i < completedFloors.Count; i++)
		{
			persistence.completedFloors.Add(completedFloors[i]);
		}

		for (var i = 0; i < accumulatedRewards.Count; i++)
		{
			persistence.accumulatedRewards.Add(accumulatedRewards[i]);
		}

		for (var i = 0; i < accumulatedRewardElements.Count; i++)
		{
			persistence.accumulatedRewardElements.Add(accumulatedRewardElements[i]);
		}

		return persistence;
	}

	/// <summary>
	/// Applies data present in a serialised persistence object to this object
	/// </summary>
	/// <param name="persistence">Persistence.</param>
	public void LoadFromPersistence(AttemptDataPersistence persistence)
	{
		// For each of the attempt archetype ids, look up the object and add it to the list
		foreach (var archetypeId in persistence.archetypes)
		{
			// Find yields null for an id the player no longer owns, and that null is still added,
			// keeping positions aligned with the health list.
			var archetype = Session.Instance.Player.Archetypes.Find(x => x.Id == archetypeId);
			archetypes.Add(archetype);
		}

		foreach (var h in persistence.archetypeHealthValues)
		{
			archetypeHealthValues.Add(h);
		}

		// Archetypes without a saved health value fall back to their Health, so with 3 archetypes
		// and 1 saved value, entries 1 and 2 are filled in.
		for (var i = 0; i < archetypes.Count; i++)
		{
			if (archetypeHealthValues.Count <= i)
			{
				archetypeHealthValues.Add(archetypes[i] != null ? archetypes[i].Health : 0);
			}
		}

		roomIdx = persistence.roomIdx;
		eventId = persistence.eventId;
		floorIdx = persistence.floorIdx;
		gemAttempt = persistence.gemAttempt;
		state = persistence.state;
		timeStamp = persistence.timeStamp;

		completedFloors.Clear();

		foreach (var floor in persistence.completedFloors)
		{
			completedFloors.Add(floor);
		}

		accumulatedRewards.Clear();

		// Reward lists may be null in persistence read from older saves, so they are guarded while
		// completedFloors is not.
		if (persistence.accumulatedRewards != null)
		{
			for (var i = 0; i < persistence.accumulatedRewards.Count; i++)
			{
				accumulatedRewards.Add(persistence.accumulatedRewards[i]);
			}
		}

		accumulatedRewardElements.Clear();

		if (persistence.accumulatedRewardElements != null)
		{
			for (var i = 0; i < persistence.accumulatedRewardElements.Count; i++)
			{
				accumulatedRewardElements.Add(persistence.accumulatedRewardElements[i]);
			}
		}
	}
}
