/*
 * Looks up per-speed settings for a card by searching the configured Speeds list in order. The
 * first entry whose CardSpeed matches wins. A speed with no entry logs an error and returns a
 * fallback value.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

public class CardSpeeds : SingletonConfig<CardSpeeds>
{
    [JsonProperty("speeds")]
    public List<CardSpeedEntry> Speeds;
    
    [JsonProperty("secondsPerNotch")]
    public float SecondsPerNotch;

    public float GetTime(Card card, bool ally)
    {
        foreach (CardSpeedEntry csi in Speeds)
        {
            // The ally flag picks which side's time cost to return from the same matching entry.
            if (csi.CardSpeed == card.CardSpeed)
                return ally ? csi.AllyTimeCost : csi.EnemyTimeCost;
        }
        Debug.LogError("Unknown card speed \"" + card.CardSpeed + "\" in card \"" + card.name + "\"");
        // An unknown speed falls back to a cost of 1.0 instead of failing.
        return 1.0f;
    }


    public int GetNotches(Card card)
    {
        foreach (CardSpeedEntry csi in Speeds)
        {
            if (csi.CardSpeed == card.CardSpeed)
                return csi.Notches;
        }
        Debug.LogError("Unknown card speed \"" + card.CardSpeed + "\" in card \"" + card.name + "\"");
        return 1;
    }

    public Color GetColor(Card card)
    {
        foreach (CardSpeedEntry csi in Speeds)
        {
            if (csi.CardSpeed == card.CardSpeed)
                return csi.UIColor;
        }
        Debug.LogError("Unknown card speed \"" + card.CardSpeed + "\" in card \"" + card.name + "\"");
        return Color.white;
    }
}
