/*
 * Tracks the player's VIP level, points toward the next level and remaining VIP time. Per-level
 * bonus tables from config are indexed by the level number. Deserialize loads state from a server
 * JSON string, AddPoints carries points over across level-ups, and the RealtimeManager counts the
 * remaining time down through Decrement. The description methods fill localised format strings
 * with the bonuses of a level.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using AdvancedInspector;

public class VIP : ConfigResource
{
    public enum Level
    {
        Basic   = 0,
        Blue    = 1,
        Bronze  = 2,
        Silver  = 3,
        Gold    = 4,
        Platinum= 5,
        Diamond = 6,
        Black   = 7,
    }

    /// <summary>
    /// Entry i holds the points needed to go from level i to level i + 1.
    /// </summary>
    [FormerlySerializedAs("levels")]
    [SerializeField, JsonProperty, Collection(typeof(Level))]
    private List<int> pointsToNextLevel;
    [SerializeField, JsonProperty, Collection(typeof(Level))]
    private List<int> extraGoldConversionAttempts;
    [SerializeField, JsonProperty, Collection(typeof(Level))]
    private List<int> extraCampaignMultiRuns;
    [SerializeField, JsonProperty, Collection(typeof(Level))]
    private List<int> extraPercentageGemsInGemPacks;

    /// <summary>
    /// Holds progress inside the current level, not a lifetime total, because AddPoints subtracts
    /// each threshold it passes.
    /// </summary>
    private int points;
    private int secondsLeft;
    public int SecondsLeft { get { return secondsLeft; } private set { secondsLeft = value; } }
    private int totalSeconds;
    public int TotalSeconds { get { return totalSeconds; } private set { totalSeconds = value; } }
    private int currentLevel;
    public int CurrentLevel { get { return currentLevel; } private set { currentLevel = value; } }
    /// <summary>
    /// The top level is taken from the gold-attempts table, so the other tables must be at least as
    /// long.
    /// </summary>
    public int MaxLevel { get { return extraGoldConversionAttempts.Count - 1; } }

    protected override void Awake()
    {
        base.Awake();

        // The RealtimeManager on the same object calls Decrement with elapsed seconds, and the
        // time left is clamped at 0.
        GetComponent<RealtimeManager>().Add(Decrement);
    }
    private void Decrement(int seconds)
    {
        SecondsLeft = Mathf.Max(0, SecondsLeft - seconds);
    }
    public void Deserialize(string s)
    {
        // Each value is converted through its string form, so numbers of any JSON type parse. A
        // missing key throws.
        var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(s);
        currentLevel    = Convert.ToInt32(json["level"].ToString());
        points          = Convert.ToInt32(json["points"].ToString());
        secondsLeft     = Convert.ToInt32(json["seconds_left"].ToString());
        totalSeconds    = Convert.ToInt32(json["total_seconds"].ToString());
    }
    public void AddPoints(int p)
    {
        points += p;

        // The final threshold entry is never consumed, so the level stops at
        // pointsToNextLevel.Count − 1. For example, with thresholds [100, 200, …], level 0, 50
        // points, adding 300 gives 350 → 250 at level 1 → 50 at level 2.
        while (currentLevel < pointsToNextLevel.Count - 1 && points >= pointsToNextLevel[currentLevel])
        {
            points -= pointsToNextLevel[currentLevel];
            currentLevel++;
        }
    }
    int GetPointsToLevel(int level)
    {
        int result = 0;
        // Adds up the thresholds from the current level up to the target and subtracts the points
        // already earned. For example, at level 1 with 50 points and thresholds [100, 200, 300],
        // level 3 needs 200 − 50 + 300 = 450. Targets at or below the current level give 0.
        for (int i = CurrentLevel; i <= level - 1; i++)
        {
            result += pointsToNextLevel[i];
            if (i == CurrentLevel)
                result -= points;
        }
        return result;
    }

    public string GetShortDescription()
    {
        return string.Format("VIP_DESCRIPTION_SHORT".Localise(), extraGoldConversionAttempts[CurrentLevel], extraPercentageGemsInGemPacks[CurrentLevel], extraCampaignMultiRuns[CurrentLevel], extraCampaignMultiRuns[CurrentLevel]);
    }
    public string GetLongDescription(int level)
    {
        string longDesc = string.Format("VIP_DESCRIPTION_LONG".Localise(), extraGoldConversionAttempts[level], extraPercentageGemsInGemPacks[level], extraCampaignMultiRuns[level], extraCampaignMultiRuns[level]);
        // The points-needed line is added only for levels the player has not reached yet.
        if (CurrentLevel < level)
            longDesc = string.Format("VIP_NEXT_LEVEL_POINTS_REQUIRED".Localise(), GetPointsToLevel(level)) + "\n" + longDesc;
        
        return longDesc;
    }
    public int ExtraGoldConversionAttempts { get { return extraGoldConversionAttempts[CurrentLevel]; } }
    public int ExtraCampaignMultiRuns { get { return extraCampaignMultiRuns[CurrentLevel]; } }
}
