/*
 * Configuration resource for an arena chest, made of weighted chest items. It is serialised
 * opt-in, so only JsonProperty members are written, and the item list goes through
 * ConfigResourceListConverter. It also nests a reward record and the chest kinds that key a tier's
 * chests. ContainsMaterial scans the items for a crafting material.
 */
using Newtonsoft.Json;
using AdvancedInspector;
using System.Collections.Generic;

[JsonObject(MemberSerialization.OptIn)]
public class ArenaChest : ConfigResource
{
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<ArenaChestItem> chestItems;
    
    /// <summary>
    /// Static, and without JsonProperty, so it is left out of the chest's JSON.
    /// </summary>
    public static string rewardCategory = "arena_chest";


    public class ArenaChestReward
    {
        public string rewardContainerId;
        public int quantity;
        public string randomRewardId;
        public List<Card.CardPersistence> addedCards;
    }

    public enum ChestType
    {
        Session,
        Daily,
        Weekly
    }
    
    /// <summary>
    /// Returns true at the first item whose container is a basic crafting-material reward for this
    /// material; other reward kinds are skipped, and an empty list gives false.
    /// </summary>
    public bool ContainsMaterial(CraftingMaterial material)
    {
        foreach(ArenaChestItem item in chestItems)
        {
            if (item.item.IsBasicReward() && item.item.basicReward.IsCraftingMaterialReward() && item.item.basicReward.craftingMaterial==material)
            {
                return true;
            }
        }
        return false;
    }

}
