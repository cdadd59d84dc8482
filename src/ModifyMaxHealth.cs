/*
 * Max-health effect whose level value is read either as a flat amount or as a percentage, chosen
 * by UsePercentageValue. ComputeLevelValues stores that value in Value. GetDirectedPercent and
 * GetDirectedAmount split it by the same flag: one of them returns Value with the sign given by
 * Mode, and the other returns 0.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Modify Max Health")]
[AdvancedInspector(InspectDefaultItems = true)]
public class ModifyMaxHealth : CardEffectLevelUpBase
{
    public enum EMode
    {
        Increase,
        Decrease,
    }

    [JsonProperty("mode")]
    public EMode Mode = EMode.Increase;

    /// <summary>
    /// Decides which directed getter is nonzero and whether display strings end in %.
    /// </summary>
    [JsonProperty("usePercentageValue")]
    public bool UsePercentageValue = false;

    private bool IsAbsolute()
    {
        return !UsePercentageValue;
    }

    private bool IsPercentage()
    {
        return UsePercentageValue;
    }

    public override string GetLevelValueDescription(int evoLevel, int level)
    {
        if (UsePercentageValue)
        {
            return string.Format("{0}%", LevelUpData.ComputeLevelValue(level).ToString());
        }
        else
        {
            return LevelUpData.ComputeLevelValue(level).ToString();
        }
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
        // The variable holds the level value in both modes; only the % suffix depends on the flag.
        int percentage_value = LevelUpData.ComputeLevelValue(level);
        if (UsePercentageValue)
        {
            return string.Format("{0}%", percentage_value);
        }
        else
        {
            return string.Format("{0}", percentage_value);
        }
    }

    /// <summary>
    /// In percentage mode, Decrease with a Value of 20 gives -20 here and 0 from GetDirectedAmount.
    /// </summary>
    public int GetDirectedPercent()
    {
        if (UsePercentageValue)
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
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Mirrors GetDirectedPercent and is nonzero only in flat mode; Increase with a Value of 50
    /// returns 50.
    /// </summary>
    public int GetDirectedAmount()
    {
        if (!UsePercentageValue)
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
        else
        {
            return 0;
        }
    }
}
