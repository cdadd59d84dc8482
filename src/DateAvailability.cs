/*
 * Optional start and end dates, stored as milliseconds since the Unix epoch so they survive Unity
 * and JSON serialization. The serialization callbacks convert between those numbers and the
 * DateTime fields, and LoadConfig reruns the conversion after loading.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System;
using UnityEngine;

public class DateAvailability : ConfigResource, ISerializationCallbackReceiver
{
	[JsonProperty]
	public bool hasStartDate;

	[NonSerialized]
	[Inspect("HasStartDate")]
	public DateTime startDate;

	[JsonProperty]
	public bool hasEndDate;

	[NonSerialized]
	[Inspect("HasEndDate")]
	public DateTime endDate;

	[SerializeField]
	[HideInInspector]
	[JsonProperty]
	public double start = 0.0;

	[SerializeField]
	[HideInInspector]
	[JsonProperty]
	public double end = 0.0;

	private bool HasStartDate()
	{
		return hasStartDate;
	}

	private bool HasEndDate()
	{
		return hasEndDate;
	}

	public void OnBeforeSerialize()
	{
		// The epoch is built without a DateTimeKind, so dates convert as they stand, e.g.
		// 1970-01-02 gives 86400000.
		DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, 0);
		TimeSpan timeSpan = startDate - d;
		start = timeSpan.TotalMilliseconds;
		timeSpan = endDate - d;
		end = timeSpan.TotalMilliseconds;
	}

	public void OnAfterDeserialize()
	{
		DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, 0);
		TimeSpan timeSpan = TimeSpan.FromMilliseconds(start);
		startDate = d + timeSpan;
		timeSpan = TimeSpan.FromMilliseconds(end);
		endDate = d + timeSpan;
	}

	public override void LoadConfig(string s)
	{
		base.LoadConfig(s);
		// Calls the conversion itself, so startDate and endDate follow the start and end values
		// just loaded.
		OnAfterDeserialize();
	}
}
