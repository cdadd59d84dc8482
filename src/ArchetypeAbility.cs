using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Talent ability within an Archetype.
/// </summary>
public class ArchetypeAbility : ConfigResource
{
    /// <summary>
    /// Performer prefab that enables this ability within battle.
    /// </summary>
    [JsonProperty("performerPrefabId")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public ArchetypeAbilityPerformer performerPrefab;

    /// <summary>
    /// Craftable material required to upgrade this ability.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public CraftingMaterial craftingMaterial;

    /// <summary>
    /// Gold cost per talent upgrade level.
    /// </summary>
    [JsonProperty]
    public LevelUpDataWithBaseIntValue upgradeGoldCosts;

    /// <summary>
    /// Material cost per talent upgrade level.
    /// </summary>
    [JsonProperty]
    public LevelUpDataWithBaseIntValue upgradeMaterialCosts;

    /// <summary>
    /// The unlock index used to display this ability.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public EAbliityTier unlockTier;
    /// <summary>
    /// Serialized by name through StringEnumConverter, so renaming a member breaks existing config
    /// data.
    /// </summary>
    public enum EAbliityTier { Tier1, Tier2, Tier3, Tier4, Tier5, Tier6, Tier7, Tier8, TierSuper }

    /// <summary>
    /// Abilities that must be unlocked before this one can be unlocked.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<ArchetypeAbility> prerequisiteAbilities;

    /// <summary>
    /// Total amount of level this ability can be upgraded.
    /// </summary>
    [JsonProperty]
    public int numLevels;

    public int uiRow;

    /// <summary>
    /// UI name shown for this ability.
    /// </summary>
    [JsonProperty]
    public string abilityName;

    public string abilityDescription;

    /// <summary>
    /// UI ability type shown for this ability.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public AbilityType abilityType;

    /// <summary>
    /// Type of ability.
    ///
    /// Only used for display purposes.
    /// </summary>
    public enum AbilityType { Trait, Passive, Active, ModifyOtherAbility }

    /// <summary>
    /// When set, the UI will not attempt to infer upgrade information
    /// from the performer prefab.
    /// </summary>
    [JsonProperty]
    public bool overrideEffectInfo;

    /// <summary>
    /// UI icon used for this ability.
    /// </summary>
    public Sprite icon;

    /// <summary>
    /// Current talent level of this ability.
    /// </summary>
    public int Level
    {
        get;
        set;
    }

    /// <summary>
    /// Archetype which owns this talent.
    /// </summary>
    public Archetype Archetype
    {
        get;
        set;
    }

    /// <summary>
    /// Gets the gold cost of upgrading this talent to its next level.
    ///
    /// Uses the upgrade cost from the next level.
    /// </summary>
    public int GetUpgradeGoldCost()
    {
        // Level -1 means locked, so a locked ability reads the level-0 entry here, which is its
        // unlock cost.
        return upgradeGoldCosts.ComputeLevelValue(Level + 1);
    }

    /// <summary>
    /// Gets the material cost of upgrading this talent to its next level
    /// </summary>
    public int GetUpgradeMaterialCost()
    {
        return upgradeMaterialCosts.ComputeLevelValue(Level + 1);
    }

    /// <summary>
    /// Maximum talent level this ability can be upgraded to.
    /// </summary>
    public int LevelCap
    {
        get
        {
            return numLevels;
        }
    }

    /// <summary>
    /// True if the talent is maximum level.
    /// </summary>
    public bool Maxed
    {
        get
        {
            // Level is zero-based, so with numLevels 3 the levels are 0..2 and Maxed becomes true
            // at Level 2.
            return Level + 1 >= LevelCap;
        }
    }

    /// <summary>
    /// True if the talent is unlocked
    /// </summary>
    public bool IsUnlocked()
    {
        // Any level below zero counts as locked.
        return Level >= 0;
    }

    /// <summary>
    /// Appends upgrade lines for a TalentLevelUp that lives on another ability's performer or card.
    /// At play time it works on a temporary copy that is destroyed on every exit path; in the
    /// editor it reads the prefab itself.
    /// </summary>
    private void GetDescription(ref List<string> description, ref string other_ability_name, ArchetypeAbility ability, TalentLevelUp talent_level_up_prefab, int prev_level, int new_level)
    {
        TalentLevelUp talentLevelUp = null;
        GameObject levelUpObj = null;
        if (Application.isPlaying)
        {
            levelUpObj = GameObject.Instantiate(talent_level_up_prefab.gameObject);
            talentLevelUp = levelUpObj.GetComponent<TalentLevelUp>();
        }
        else
        {
            talentLevelUp = talent_level_up_prefab;
        }

        if (talentLevelUp.hideUpgradeInfo)
        {
            if (levelUpObj)
            {
                GameObject.Destroy(levelUpObj);
            }
            return;
        }

        // Only set when upgrade info is not hidden, so a hidden entry leaves the caller's name
        // untouched.
        other_ability_name = ability.abilityName.Localise();

        if (talentLevelUp.BeginUnlocked)
        {
            // Shifts both levels up by one for talents that start unlocked, so level values are
            // read one step higher.
            prev_level++;
            new_level++;
        }

        // Only the first assigned target is described: an effect, otherwise a charge, otherwise a
        // randomiser.
        if (talentLevelUp.effectToLevelUp)
        {
            Targeting targeting = talentLevelUp.effectToLevelUp.GetComponent<Targeting>();
            string desc = talentLevelUp.effectToLevelUp.GetEffectDescription(targeting, false);

            string upgradeValues = string.Empty;
            var cardLevelUp = talentLevelUp.effectToLevelUp as ICardLevelUp;
            if (cardLevelUp != null)
            {
                string prev_upgrade_value = cardLevelUp.GetLevelValueDescription(-1, prev_level);
                string new_upgrade_value = cardLevelUp.GetLevelValueDescription(-1, new_level);
                // Shows "old <sprite=6> new" when the value changes, e.g. "10 <sprite=6> 15", and
                // only the new value when it doesn't.
                upgradeValues = prev_upgrade_value != new_upgrade_value ? string.Format("{0} <sprite=6> {1}", prev_upgrade_value, new_upgrade_value) : new_upgrade_value;
            }
            else
            {
                string prev_upgrade_value = talentLevelUp.effectToLevelUp.GetEffectInfoValue(-1, prev_level, false);
                string new_upgrade_value = talentLevelUp.effectToLevelUp.GetEffectInfoValue(-1, new_level, false);
                upgradeValues = prev_upgrade_value != new_upgrade_value ? string.Format("{0} <sprite=6> {1}", prev_upgrade_value, new_upgrade_value) : new_upgrade_value;
            }

            if (desc != string.Empty)
            {
                // desc is a format string whose {0} slot takes the upgrade values.
                description.Add(string.Format(desc, upgradeValues));
            }
        }
        else if (talentLevelUp.chargeToLevelUp)
        {
            string upgradeValues = string.Empty;

            ICardLevelUp cardLevelUp = talentLevelUp.chargeToLevelUp;
            string prev_upgrade_value = cardLevelUp.GetLevelValueDescription(-1, prev_level);
            string new_upgrade_value = cardLevelUp.GetLevelValueDescription(-1, new_level);
            upgradeValues = prev_upgrade_value != new_upgrade_value ? string.Format("{0} <sprite=6> {1}", prev_upgrade_value, new_upgrade_value) : new_upgrade_value;

            if (talentLevelUp.upgradeInfoOverride != string.Empty)
            {
                description.Add(talentLevelUp.upgradeInfoOverride.Localise() + " : " + upgradeValues);
            }
            else
            {
                CardEffectBase effect = talentLevelUp.GetComponent<CardEffectBase>();
                if (effect != null)
                {
                    Targeting targeting = effect.GetComponent<Targeting>();
                    string desc = effect.GetEffectDescription(targeting, false);

                    description.Add(desc + " : " + upgradeValues);
                }
                else
                {
                    description.Add(upgradeValues);
                }
            }
        }
        else if (talentLevelUp.randomiserToLevelUp)
        {
            description.Add("ABILITY_ADD_RANDOM_EFFECT".Localise());
        }

        if (levelUpObj)
        {
            GameObject.Destroy(levelUpObj);
        }
    }

    /// <summary>
    /// Gets the description for the effect for the Archetype Ability.
    /// </summary>
    public void GetPerformerDescription(ref List<string> description, ref string other_ability_name, ref List<string> condition, Archetype a, int prev_level, int new_level)
    {
        if (performerPrefab)
        {
            // Because we apply ModifyOtherAbility effects directly to the archetype, we have to apply this to the name of the ability being overridden
            if (abilityType == AbilityType.ModifyOtherAbility)
            {
                // The overridden ability's name is taken only when the first ability in the
                // archetype is a Trait.
                if (a.abilities.Count > 0 && a.abilities[0].abilityType == AbilityType.Trait)
                {
                    other_ability_name = a.abilities[0].abilityName.Localise();
                }
            }

            performerPrefab.GetDescription(ref description, ref condition, prev_level, new_level);
        }
        else if (abilityType == AbilityType.ModifyOtherAbility)
        {
            // Check all archetype abilities and see if they reference this one talent.
            bool foundMatch = false;
            // Every ability's performer is searched, including its play card or limit-break card.
            // Each match appends its own lines, so several matches give several entries, and
            // other_ability_name ends up holding the last match.
            for (int i = 0; i < a.abilities.Count; ++i)
            {
                ArchetypeAbilityPerformer performer = a.abilities[i].performerPrefab;
                if (performer != null)
                {
                    // Passing true includes inactive children.
                    TalentLevelUp[] talentLevelUps = a.abilities[i].performerPrefab.GetComponentsInChildren<TalentLevelUp>(true);
                    for (int j = 0; j < talentLevelUps.Length; ++j)
                    {
                        if (talentLevelUps[j].Match(this))
                        {
                            GetDescription(ref description, ref other_ability_name, a.abilities[i], talentLevelUps[j], prev_level, new_level);
                            foundMatch = true;
                        }
                    }

                    var playCard = performer as ArchetypeAbilityPlayCard;
                    if (playCard && playCard.Card)
                    {
                        talentLevelUps = playCard.Card.GetComponentsInChildren<TalentLevelUp>(true);
                        for (int j = 0; j < talentLevelUps.Length; ++j)
                        {
                            if (talentLevelUps[j].Match(this))
                            {
                                GetDescription(ref description, ref other_ability_name, a.abilities[i], talentLevelUps[j], prev_level, new_level);
                                foundMatch = true;
                            }
                        }
                    }

                    ArchetypeAbilityLimitBreak limitBreak = performer as ArchetypeAbilityLimitBreak;
                    if (limitBreak && limitBreak.Card)
                    {
                        talentLevelUps = limitBreak.Card.GetComponentsInChildren<TalentLevelUp>(true);
                        for (int j = 0; j < talentLevelUps.Length; ++j)
                        {
                            if (talentLevelUps[j].Match(this))
                            {
                                GetDescription(ref description, ref other_ability_name, a.abilities[i], talentLevelUps[j], prev_level, new_level);
                                foundMatch = true;
                            }
                        }

                        // Replacement cards locked behind this talent each add an extra-card line
                        // instead of value lines.
                        var replaceHands = limitBreak.Card.GetComponentsInChildren<ReplaceHand>(true);
                        foreach (ReplaceHand replaceHand in replaceHands)
                        {
                            for (int j = 0; j < replaceHand.cards.Count; ++j)
                            {
                                // Get the locked state of the card.
                                TalentLocked talentLocked = replaceHand.cards[j].GetComponent<TalentLocked>();
                                if (talentLocked && talentLocked.ability.Id == Id)
                                {
                                    other_ability_name = a.abilities[i].abilityName.Localise();
                                    description.Add(string.Format("ABILITY_EXTRA_REPLACEMENT_CARD".Localise(), replaceHand.cards[j].Title.Localise()));
                                    foundMatch = true;
                                }
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // A visible red marker for abilities with no performer that are not
            // ModifyOtherAbility.
            description.Add("<color=#ff0000>UNKNOWN ABILITY TYPE</color>");
        }
    }
}
