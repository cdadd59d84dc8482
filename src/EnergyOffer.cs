/*
 * Describes one purchasable energy refill read from JSON: which energy type it grants and how
 * much, its price and currency, and a bonus reward resolved by the resource converter.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public class EnergyOffer : ConfigResource
{
    [JsonProperty]
    [JsonConverter(typeof(StringEnumConverter))]
    public EnergyType type;

    [JsonProperty]
    public int amount;

    [JsonProperty]
    [JsonConverter(typeof(StringEnumConverter))]
    public Globals.ECurrency currency;

    [JsonProperty]
    public int cost;

    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Reward bonusReward;

    /// <summary>
    /// What an offer refills: stamina or arena keys.
    /// </summary>
    public enum Context { STAMINA, ARENA_KEYS }
}
