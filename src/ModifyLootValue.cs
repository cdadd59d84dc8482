/*
 * Computes a modified loot value by adding Value in absolute mode, or else by multiplying by
 * Factor and rounding up; 10 * 1.25 = 12.5 becomes 13.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;

[AddComponentMenu("Card/Effects/Modify Loot Value")]
[RequireComponent(typeof(CombatantTargeting))]
public class ModifyLootValue : CardEffectLevelUpWithFactor
{
    private int GetModifiedLootValue(int loot_value)
    {
        if (UseAbsoluteValue)
        {
            return loot_value + Value;
        }
        else
        {
            return (int)Mathf.Ceil(loot_value * Factor);
        }
    }
}
