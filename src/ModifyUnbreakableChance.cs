/*
 * Percentage effect on unbreakable chance with a fixed localised description; its shown values are
 * the level value with a % suffix, so 25 shows 25%.
 */
using UnityEngine;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Modify Unbreakable Chance")]
[AdvancedInspector(InspectDefaultItems = true)]
public class ModifyUnbreakableChance : CardEffectLevelUpBase, ICardLevelUp
{
    public override string GetLevelValueDescription(int evoLevel, int level)
    {
        return LevelUpData.ComputeLevelValue(level).ToString() + "%";
    }

    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        return LevelUpData.ComputeLevelValue(level).ToString() + "%";
    }

    public override string GetEffectDescription(Targeting targeting, bool active)
    {
        // Clearing first keeps any text left in the builder from an earlier use out of the key.
        StringBuilder.Remove(0, StringBuilder.Length);
        StringBuilder.Append("EFFECT_MODIFY_UNBREAKABLE_CHANCE");
        return StringBuilder.ToString().Localise();
    }
}
