using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Performer whose Card is searched for TalentLevelUp and ReplaceHand components when describing
/// abilities that modify it.
/// </summary>
public class ArchetypeAbilityLimitBreak : ArchetypeAbilityPerformer
{
    /// <summary>
    /// Card prefab that will be displayed within the performers inventory cards row.
    /// </summary>
    [JsonProperty("cardID")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Card Card;
}
