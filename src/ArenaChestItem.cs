/*
 * One weighted chest entry: a reward container written through ConfigResourceConverter, a min/max
 * quantity range and a drop chance.
 */
using Newtonsoft.Json;
using AdvancedInspector;


[JsonObject(MemberSerialization.OptIn)]
public class ArenaChestItem : ConfigResource
{
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public RewardContainer item;

    [JsonProperty]
    public int minQuantity;
    [JsonProperty]
    public int maxQuantity;
    [JsonProperty]
    public int dropChance;
}
