/*
 * Config resource holding a duration: timeSpan is the edited value and totalSeconds the serialized
 * one. Unity's serialization callbacks and LoadConfig convert between them, so 90 seconds becomes
 * 00:01:30.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public abstract class StoreItemDurationBase : ConfigResource, ISerializationCallbackReceiver {
    [NonSerialized, AdvancedInspector.Inspect]
    public TimeSpan timeSpan;
    [SerializeField, HideInInspector, JsonProperty]
    public double totalSeconds;

    public void OnBeforeSerialize() {
        totalSeconds = timeSpan.TotalSeconds;
    }

    public void OnAfterDeserialize() {
        timeSpan = TimeSpan.FromSeconds(totalSeconds);
    }

    public override void LoadConfig(string s) {
        base.LoadConfig(s);
        OnAfterDeserialize();
    }
}

public class StoreItemDuration : StoreItemDurationBase {}
