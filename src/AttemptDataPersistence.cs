using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

/// <summary>
/// Persistence representation of a gauntlet event attempt
/// </summary>
public class AttemptDataPersistence
{
	/// <summary>
	/// Archetype ids, resolved against the player's archetypes on load.
	/// </summary>
	public List<string> archetypes = new List<string>();

	/// <summary>
	/// Health per archetype by position; entries may be fewer than archetypes, the rest default on
	/// load.
	/// </summary>
	public List<int> archetypeHealthValues = new List<int>();

	/// <summary>
	/// Id of the gauntlet event that this attempt is for.
	/// </summary>
	public string eventId;

	/// <summary>
	/// Which floor the attempt is currently on
	/// </summary>
	public int floorIdx;

	/// <summary>
	/// Gem or Crystal attempt
	/// </summary>
	public bool gemAttempt;

	/// <summary>
	/// Current room index on current floor
	/// </summary>
	public int roomIdx;

	/// <summary>
	/// The state that this attempt is in
	/// </summary>
	public Gauntlet.AttemptState state;

	/// <summary>
	/// Data representing the time that this state first came into being
	/// </summary>
	public long timeStamp;

	public List<int> completedFloors = new List<int>();
	public List<string> accumulatedRewards = new List<string>();
	public List<string> accumulatedRewardElements = new List<string>();
}
