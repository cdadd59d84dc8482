/*
 * Configuration resource of player bounds on archetype count, per-archetype level, fame level,
 * gems held, total gems spent and total gems bought, each stored as an enable flag beside a value.
 * The dungeon, onboarding step and quest references, and the archetype reference in each entry,
 * are held as editor objects. OnBeforeExportConfig turns them into id strings in separate fields
 * that carry the JSON names, then hands off to the base export.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;

public class PlayerRequirements : ConfigResource
{
    /// <summary>
    /// Editor-side entry: an archetype reference with optional minimum and maximum levels, each
    /// enabled by its own flag.
    /// </summary>
    [Serializable]
    public class ArchetypeRequirements
    {
        public RuntimeGameObjectReference archetype;

        public bool hasMinLevel;
        [Inspect("HasMinLevel", null)]
        public int minLevel;

        public bool hasMaxLevel;
        [Inspect("HasMaxLevel", null)]
        public int maxLevel;

        /// <summary>
        /// The Inspect attribute on minLevel names this method, which ties that field to
        /// hasMinLevel; HasMaxLevel does the same for maxLevel.
        /// </summary>
        private bool HasMinLevel()
        {
            return hasMinLevel;
        }

        private bool HasMaxLevel()
        {
            return hasMaxLevel;
        }
    }

    /// <summary>
    /// Export form of one ArchetypeRequirements entry, with the same fields except that the
    /// archetype is an id string.
    /// </summary>
    private class ArchetypeRequirementsConfig
    {
        public string archetype;

        public bool hasMinLevel;
        public int minLevel;

        public bool hasMaxLevel;
        public int maxLevel;
    }

    public RuntimeGameObjectReference dungeon;
    /// <summary>
    /// Only OnBeforeExportConfig sets this, from the dungeon reference, and it is null when none is
    /// set; onboardingStepId and questId follow the same rule.
    /// </summary>
    [ExportOnly] [JsonProperty("dungeon")] private string dungeonId;

    public RuntimeGameObjectReference onboardingStep;
    [ExportOnly] [JsonProperty("onboardingStep")] private string onboardingStepId;

    public RuntimeGameObjectReference quest;
    [ExportOnly] [JsonProperty("quest")] private string questId;

    [JsonProperty] public bool hasMinNumberOfArchetypes;
    [Inspect("HasMinNumberOfArchetypes", null)]
    [JsonProperty] public int minNumberOfArchetypes;

    [JsonProperty] public bool hasMaxNumberOfArchetypes;
    [Inspect("HasMaxNumberOfArchetypes", null)]
    [JsonProperty] public int maxNumberOfArchetypes;

    public List<ArchetypeRequirements> archetypeRequirements;
    /// <summary>
    /// Serialized under the name archetypeRequirements, so the exported entries carry archetype
    /// ids, and the list is rebuilt on every export.
    /// </summary>
    [JsonProperty("archetypeRequirements")] private List<ArchetypeRequirementsConfig> archetypeRequirementsConfig;

    [JsonProperty] public bool hasMinFameLevel;
    [Inspect("HasMinFameLevel", null)]
    [JsonProperty] public int minFameLevel;

    [JsonProperty] public bool hasMaxFameLevel;
    [Inspect("HasMaxFameLevel", null)]
    [JsonProperty] public int maxFameLevel;

    [JsonProperty] public bool hasMinGems;
    [Inspect("HasMinGems", null)]
    [JsonProperty] public int minGems;

    [JsonProperty] public bool hasMaxGems;
    [Inspect("HasMaxGems", null)]
    [JsonProperty] public int maxGems;

    [JsonProperty] public bool hasMinTotalGemsSpent;
    [Inspect("HasMinTotalGemsSpent", null)]
    [JsonProperty] public int minTotalGemsSpent;

    [JsonProperty] public bool hasMaxTotalGemsSpent;
    [Inspect("HasMaxTotalGemsSpent", null)]
    [JsonProperty] public int maxTotalGemsSpent;

    [JsonProperty] public bool hasMinTotalGemsBought;
    [Inspect("HasMinTotalGemsBought", null)]
    [JsonProperty] public int minTotalGemsBought;

    [JsonProperty] public bool hasMaxTotalGemsBought;
    [Inspect("HasMaxTotalGemsBought", null)]
    [JsonProperty] public int maxTotalGemsBought;

    /// <summary>
    /// The Inspect attributes above name these condition methods, and each one returns its own flag
    /// unchanged.
    /// </summary>
    private bool HasMinNumberOfArchetypes()
    {
        return hasMinNumberOfArchetypes;
    }

    private bool HasMaxNumberOfArchetypes()
    {
        return hasMaxNumberOfArchetypes;
    }

    private bool HasMinFameLevel()
    {
        return hasMinFameLevel;
    }

    private bool HasMaxFameLevel()
    {
        return hasMaxFameLevel;
    }

    private bool HasMinGems()
    {
        return hasMinGems;
    }

    private bool HasMaxGems()
    {
        return hasMaxGems;
    }

    private bool HasMinTotalGemsSpent()
    {
        return hasMinTotalGemsSpent;
    }

    private bool HasMaxTotalGemsSpent()
    {
        return hasMaxTotalGemsSpent;
    }

    private bool HasMinTotalGemsBought()
    {
        return hasMinTotalGemsBought;
    }

    private bool HasMaxTotalGemsBought()
    {
        return hasMaxTotalGemsBought;
    }

    /// <summary>
    /// Converts the editor references into the id fields, and calls the base hook only after they
    /// are all filled.
    /// </summary>
    public override void OnBeforeExportConfig()
    {
        // A new list on each call keeps repeated exports from piling up entries;
        // archetypeRequirements must be non-null here because foreach dereferences it.
        archetypeRequirementsConfig = new List<ArchetypeRequirementsConfig>();
        foreach (var entry in archetypeRequirements)
        {
            // The archetype is written as its id, beside the level bounds.
            var conf = new ArchetypeRequirementsConfig();
            // Both checks matter: the wrapper itself may be null, and Unity's object bool test
            // reports a missing or destroyed Reference as false, so either case writes a null id.
            conf.archetype = entry.archetype != null && entry.archetype.Reference ? entry.archetype.Reference.GetComponent<Archetype>().Id : null;
            conf.hasMaxLevel = entry.hasMaxLevel;
            conf.hasMinLevel = entry.hasMinLevel;
            conf.maxLevel = entry.maxLevel;
            conf.minLevel = entry.minLevel;
            archetypeRequirementsConfig.Add(conf);
        }

        // The export only ids are written from their references in the same way.
        dungeonId = dungeon != null && dungeon.Reference ? dungeon.Reference.GetComponent<DungeonBase>().Id : null;
        onboardingStepId = onboardingStep != null && onboardingStep.Reference ? onboardingStep.Reference.GetComponent<Onboarding.OnboardingStep>().Id : null;
        questId = quest != null && quest.Reference ? quest.Reference.GetComponent<Quest>().Id : null;

        base.OnBeforeExportConfig();
    }
}
