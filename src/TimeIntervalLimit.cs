/*
 * Configures a count limit over a time interval. The TimeSpan is mirrored into intervalSeconds for
 * serialization and JSON, and rebuilt after either kind of load.
 */
using System;
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;

public class TimeIntervalLimit : ConfigResource, ISerializationCallbackReceiver {
    [NonSerialized]
    [Inspect]
    public TimeSpan interval;
    [SerializeField, HideInInspector, JsonProperty]
    public double intervalSeconds;

    [JsonProperty]
    public int limit;

    public void OnBeforeSerialize()
    {
        intervalSeconds = interval.TotalSeconds;
    }
    public void OnAfterDeserialize()
    {
        interval = TimeSpan.FromSeconds(intervalSeconds);
    }

    public override void LoadConfig(string s)
    {
        base.LoadConfig(s);
        // The config loader fills only intervalSeconds, so interval has to be rebuilt from it.
        OnAfterDeserialize();
    }
}
