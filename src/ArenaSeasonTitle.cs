/*
 * Configuration for a season title: a localisation key resolved by GetTitle, plus small and large
 * badge sprites kept out of the JSON.
 */
using UnityEngine;
using Newtonsoft.Json;

using AdvancedInspector;


[JsonObject(MemberSerialization.OptIn)]
public class ArenaSeasonTitle : ConfigResource
{
    [JsonProperty]
    public string title;
    public string GetTitle()
    {
        return StringExtension.Localise(title); 
    }

    public Sprite badgeSmall;
    public Sprite badgeLarge;
}
