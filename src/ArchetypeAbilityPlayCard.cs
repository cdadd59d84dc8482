/*
 * Ability that plays a configured card under one of three conditions. Its fields serialise to
 * JSON, with the condition written as its enum name and the card written by ID. The inspector
 * shows skipFirstRound and healthPercent only for the condition they apply to. The description
 * override adds one localised condition line and then hands Card to the base card-description
 * helper.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

public class ArchetypeAbilityPlayCard : ArchetypeAbilityPerformer
{
    public enum EPlayCondition
    {
        StartOfRound = 0,
        OnAllyDead,
        HealthBelow,
    }

    [JsonProperty]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public EPlayCondition playCondition;

    [HideInInspector]
    public Combatant target;

    /// <summary>
    /// Shown in the inspector only when playCondition is StartOfRound.
    /// </summary>
    [Inspect(nameof(IsAppliedEachRound))]
    [JsonProperty]
    public bool skipFirstRound;

    /// <summary>
    /// Shown only for HealthBelow, and inserted as {0} into the localised health condition text.
    /// </summary>
    [Inspect(nameof(IsHealthBelow))]
    [JsonProperty]
    public float healthPercent;

    /// <summary>
    /// Stored under the JSON key "cardID" through ConfigResourceConverter rather than as a nested
    /// object.
    /// </summary>
    [JsonProperty("cardID")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Card Card;

    public bool IsAppliedEachRound()
    {
        return playCondition == EPlayCondition.StartOfRound;
    }

    public bool IsHealthBelow()
    {
        return playCondition == EPlayCondition.HealthBelow;
    }

    public override void GetDescription(ref List<string> description, ref List<string> condition, int prev_level, int new_level)
    {
        switch(playCondition)
        {
            case EPlayCondition.HealthBelow:
                condition.Add(string.Format("ABILITY_HEALTH_BELOW".Localise(), healthPercent));
                break;

            case EPlayCondition.StartOfRound:
                condition.Add("APPLY_EACH_ROUND".Localise());
                break;

            case EPlayCondition.OnAllyDead:
                condition.Add("WHEN_ALLY_DIES".Localise());
                break;
        }

        // Conditions go into the condition list first, then this appends one line per described
        // effect of Card to description.
        GetDescription(ref description, Card, prev_level, new_level);
    }
}
