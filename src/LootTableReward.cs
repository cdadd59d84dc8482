/*
 * Configuration resource holding loot table items and a quantity, both serialized for Unity and
 * for JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class LootTableReward : ConfigResource
{
    [SerializeField] [JsonProperty] private List<LootTableItem> items;
    [SerializeField] [JsonProperty] private int quantity;
}
