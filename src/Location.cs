/*
 * Defines a config resource that carries one JSON-mapped name field for a location.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;
using JSONDictionary = SerializableDictionary<string, object>;

/*
Location name 是顯示給玩家看的位置名稱
*/

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class Location : ConfigResource
{
    /// <summary>
    /// The JsonProperty attribute marks this field for Newtonsoft.Json to map to and from JSON.
    /// </summary>
    [JsonProperty]
    public string locationName;
}
