/*
 * Milestone reward for ranked events that also carries a title key and a tier size, both read from
 * JSON.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using AdvancedInspector;

public class RankedReward : MilestoneReward
{
	[JsonProperty]
	public string title;

	[JsonProperty]
	public int tierSize;
}
