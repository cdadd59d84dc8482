/*
 * Config giving health at a level: the global base value for levelUpData's category, plus
 * baseValueOffset, is passed to levelUpData.ComputeLevelValue with the level.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;

[AdvancedInspector(InspectDefaultItems = true)]
public class HealthData : ConfigResource
{
    [JsonProperty]
    public int baseValueOffset;

    [JsonProperty]
    public LevelUpData levelUpData;

    public int GetHealth(int level)
    {
        int baseValue = 0;
        SingletonConfig<Globals>.Instance.GetBaseIntValue(levelUpData.Category, ref baseValue);
        return levelUpData.ComputeLevelValue(level, baseValue + baseValueOffset);
    }
}
