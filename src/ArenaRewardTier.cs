/*
 * Configuration for an arena reward tier covering the score band minScore to maxScore, with a
 * badge sprite, chests and a localised name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using AdvancedInspector;
using UnityEngine;


[JsonObject(MemberSerialization.OptIn)]
public class ArenaRewardTier : ConfigResource
{
    [JsonProperty]
    public string tierName;

    /// <summary>
    /// Exposes the inherited Id in the JSON under the key id.
    /// </summary>
    [JsonProperty("id")]
    private string JsonId { get { return Id; } }

    [JsonProperty]
    public int minScore;
    [JsonProperty]
    public int maxScore;


    /// <summary>
    /// Has no JsonProperty, so opt-in serialisation leaves it out.
    /// </summary>
    public Sprite tierBadge;


    /// <summary>
    /// Held as a list but written as a dictionary keyed by chest type.
    /// </summary>
    [Collection(typeof(ArenaChest.ChestType))]
    [JsonProperty]
    [JsonConverter(typeof(ListToDictionaryConverter<ArenaChest.ChestType, ArenaChest>))]
    [ExportOnly]
    public List<ArenaChest> chests;

    public string GetTierName()
    {
        return StringExtension.Localise(tierName);
    }


}
