/*
 * Critical-hit damage modifier whose level value is a percentage. ComputeLevelValues stores that
 * value in Value, and Mode only picks the sign of GetDirectedValue and which description key is
 * shown.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Modify Critical")]
[AdvancedInspector(InspectDefaultItems = true)]
public class ModifyCritical : CardEffectLevelUpBase
{
    public enum EMode
    {
        Increase,
        Decrease
    }

    [JsonProperty("mode")]
    public EMode Mode;

    /// <summary>
    /// Display strings use the level argument rather than Value, so they work before
    /// ComputeLevelValues runs; a level value of 15 prints 15%.
    /// </summary>
    public override string GetLevelValueDescription(int evoLevel, int level)
    {
        return LevelUpData.ComputeLevelValue(level).ToString() + "%";
    }

    protected override void Awake()
    {
        base.Awake();
    }
    public override void ComputeLevelValues(int evoLevel, int level)
    {
        Value = LevelUpData.ComputeLevelValue(level);
    }
    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
    }

    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        return LevelUpData.ComputeLevelValue(level).ToString() + "%";
    }

    public override string GetEffectDescription(Targeting targeting, bool active)
    {
        if (Mode == EMode.Increase)
        {
            return "EFFECT_CRITICALHIT_DAMAGE_INCREASE".Localise();
        }
        else
        {
            return "EFFECT_CRITICALHIT_DAMAGE_DECREASE".Localise();
        }
    }

    /// <summary>
    /// Returns Value signed by Mode: Decrease with a Value of 15 gives -15.
    /// </summary>
    public int GetDirectedValue()
    {
        if (Mode == EMode.Increase)
        {
            return Value;
        }
        else
        {
            return -Value;
        }
    }
}
