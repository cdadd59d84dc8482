/*
 * Configuration for a season reward bracket, set either by rank range or by percentage range, with
 * isPercentage choosing the mode. Each Inspect attribute names the method that decides when its
 * field is shown, so only the active mode's bounds appear, and the title appears only when the
 * tier has one. The tier carries rewards and an optional title, exports Id as id, and builds a
 * localised bracket label.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using AdvancedInspector;


[JsonObject(MemberSerialization.OptIn)]
public class ArenaSeasonTier : ConfigResource
{
    [JsonProperty]
    public string tierName;

    [Inspect("HasPlayerArenaTitle"), JsonProperty]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public ArenaSeasonTitle playerArenaTitle;
    public bool HasPlayerArenaTitle()
    {
        return hasPlayerArenaTitle;
    }
    [JsonProperty]
    public bool hasPlayerArenaTitle = true;

    [JsonProperty]
    public bool isPercentage;

    [Inspect("IsRank"), JsonProperty]
    public int minRank;
    [Inspect("IsRank"), JsonProperty]
    public int maxRank;

    [Inspect("IsPercentage"), JsonProperty]
    public int minPercentage;
    [Inspect("IsPercentage"), JsonProperty]
    public int maxPercentage;

    /// <summary>
    /// Rank mode is simply the opposite of percentage mode, so exactly one bound pair applies.
    /// </summary>
    public bool IsRank()
    {
        return !isPercentage; 
    }

    public bool IsPercentage()
    {
        return isPercentage;
    }

    [JsonProperty("id")]
    public string ExportId
    {
        get { return Id; }
    }
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<RewardContainer> rewards;

    /// <summary>
    /// Chooses a localised format by mode and bounds and fills in the numbers.
    /// </summary>
    public string GetTierName()
    {
        if(isPercentage)
        {
            // A bracket starting at 0, e.g. 0 to 10, uses the one-value format with 10; otherwise
            // both bounds are passed.
            if(minPercentage==0)
            {
                return string.Format(StringExtension.Localise("GW_REWARD_TIER_BRACKET_01"), maxPercentage);
            }
            return string.Format(StringExtension.Localise("GW_REWARD_TIER_BRACKET_02"), minPercentage, maxPercentage);
        }
        else {
            // A single rank, e.g. 1 to 1, uses the one-value format with 1; a range passes both
            // ranks.
            if (minRank == maxRank) 
            {
                return string.Format(StringExtension.Localise("ARENA_SEASON_TIER_BRACKET_01"), minRank);
            }
            return string.Format(StringExtension.Localise("ARENA_SEASON_TIER_BRACKET_02"), minRank, maxRank);
        }
    }




}
