/*
 * One payment option for a store item. The type is written to JSON by name, and inspector
 * visibility follows it: cost for Gems or Fragments, productId for IAP, collectionPeriod and
 * adPlacement for Free. collectionPeriod is kept out of JSON and stored as whole seconds, so the
 * cast drops fractions: 90.7 seconds is saved as 90.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;

[Serializable]
public class StorePurchaseData : ISerializationCallbackReceiver {
    [JsonConverter(typeof(StringEnumConverter))]
    public StorePurchaseType type;

    [AdvancedInspector.Inspect("ShouldDisplayCost")] public int cost;
    [AdvancedInspector.Inspect("ShouldDisplayProductId")] public string productId;

    [AdvancedInspector.Inspect("ShouldDisplayCollectionPeriod"), JsonIgnore]
    public TimeSpan collectionPeriod;
    [SerializeField, HideInInspector, JsonProperty] private int collectionPeriodSeconds;

    [AdvancedInspector.Inspect("ShouldDisplayAdPlacement")]
    public string adPlacement;

    private bool ShouldDisplayCost() {
        return type == StorePurchaseType.Gems || type == StorePurchaseType.Fragments;
    }

    private bool ShouldDisplayProductId() {
        return type == StorePurchaseType.IAP;
    }

    private bool ShouldDisplayCollectionPeriod() {
        return type == StorePurchaseType.Free;
    }

    private bool ShouldDisplayAdPlacement() {
        return type == StorePurchaseType.Free;
    }

    public void OnBeforeSerialize() {
        collectionPeriodSeconds = (int)collectionPeriod.TotalSeconds;
    }

    public void OnAfterDeserialize() {
        collectionPeriod = TimeSpan.FromSeconds(collectionPeriodSeconds);
    }
}
