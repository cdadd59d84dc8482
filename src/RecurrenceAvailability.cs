/*
 * Recurring time window whose editor fields, a start DateTime and duration and period TimeSpans,
 * are mirrored into numeric fields that Unity and JSON serialize. OnBeforeSerialize fills the
 * numbers and OnAfterDeserialize rebuilds the editor values. LoadConfig runs the latter after the
 * base load, so numbers loaded from JSON reach them too.
 */
using System;
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;


public class RecurrenceAvailability : ConfigResource, ISerializationCallbackReceiver
{
    [NonSerialized]
    [Inspect]
    public DateTime startDate;

    [SerializeField]
    [HideInInspector]
    [JsonProperty]
    public double start;
    [NonSerialized]
    [Inspect]
    public TimeSpan duration;
    [SerializeField]
    [HideInInspector]
    [JsonProperty]
    public double durationSeconds;

    [NonSerialized]
    [Inspect]
    public TimeSpan period;
    [SerializeField]
    [HideInInspector]
    [JsonProperty]
    public double periodSeconds;

    public void OnBeforeSerialize()
    {
        DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        TimeSpan time = startDate - baseTime;
        // Milliseconds since the Unix epoch; for example, a startDate one day after it gives
        // 86400000.
        start = time.TotalMilliseconds;
        durationSeconds = duration.TotalSeconds;
        periodSeconds = period.TotalSeconds;
    }

    public void OnAfterDeserialize()
    {
        DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        TimeSpan time = TimeSpan.FromMilliseconds(start);
        startDate = baseTime + time;
        duration = TimeSpan.FromSeconds(durationSeconds);
        period = TimeSpan.FromSeconds(periodSeconds);
    }
	
	public override void LoadConfig(string s)
	{
		base.LoadConfig(s);
		OnAfterDeserialize();
	}
}
