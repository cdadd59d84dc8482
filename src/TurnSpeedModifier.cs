/*
 * Abstract base for effects that change turn speed, either by notches or by a percentage as
 * UseNotches selects. The level-scaled amount is kept in numNotches or percentageValue. When
 * several modifiers are combined, the static helpers read the per-instance directedNotches and
 * factor, and fold a list of active modifiers into one factor and one notch total.
 */
using UnityEngine;
using AdvancedInspector;
using System.Collections.Generic;
using Newtonsoft.Json;

[AddComponentMenu("Card/Effects/Turn Speed Modifier")]
public abstract class TurnSpeedModifier : CardEffectBase, ICardLevelUp
{
    [JsonProperty("useNotches")]
    public bool UseNotches = false;

    [Inspect("IsUsingPercentages")]
    [JsonProperty]
    public float percentageValue = 0;

    [Inspect("IsUsingNotches")]
    [JsonProperty]
    public int numNotches = 0;

    [JsonProperty]
    public LevelUpData levelUpData;

    #region CLASS_VARS

    /// <summary>
    /// This class never writes these two fields; DirectedNotches can set the notches, and the
    /// factor is only read.
    /// </summary>
    protected int directedNotches = 0;
    protected float factor = 0.0f;

    #endregion //CLASS_VARS

    #region UI_Function

    public bool IsUsingNotches()
    {
        return UseNotches;
    }

    public bool IsUsingPercentages()
    {
        return !UseNotches;
    }

    #endregion //UI_Function

    #region PROPERTIES
    public int DirectedNotches
    {
        get
        {
            return directedNotches;
        }

        set
        {
            directedNotches = value;
        }
    }

    public float Factor
    {
        get
        {
            return factor;
        }
    }
    #endregion //PROPERTIES

    #region Validation

    override public void OnValidate()
    {
        base.OnValidate();

        if (levelUpData == null)
        {
            levelUpData = new LevelUpData();
        }
    }
    #endregion

    #region IStatusEffectCardValues
    /// <summary>
    /// do not call this function to compute the modifier for gameplay purposes
    /// use the computed values in the instance class level and numNotches instead
    /// otherwise, pull levelupData out manually
    /// </summary>
    public float GetValue(int level)
    {
        // for displayng in the GUI
        if (UseNotches)
        {
            return levelUpData.ComputeLevelValue(level, numNotches);
        }
        else
        {
            return levelUpData.ComputeLevelValue(level, percentageValue);
        }
    }
    /// <summary>
    /// Factors combine by adding their distance from 1, not by multiplying: 1.2 and 0.9 give 1 +
    /// 0.2 - 0.1 = 1.1 rather than 1.08. The result is clamped at 0, and an empty list gives 1.
    /// </summary>
    public static float GetCombinedFactor(List<TurnSpeedModifier> modifiers)
    {
        float factor = 1f;
        for (int i = 0; i < modifiers.Count; i++)
        {
            TurnSpeedModifier modifier = modifiers[i];
            factor += (modifier.Factor - 1.0f);
        }

        return Mathf.Max(0f, factor);
    }

    public static int GetCombinedNotches(List<TurnSpeedModifier> modifiers)
    {
        // Directed notches simply add up, so opposite signs cancel and an empty list gives 0.
        int notches = 0;
        for (int i = 0; i < modifiers.Count; i++)
        {
            TurnSpeedModifier modifier = modifiers[i];
            notches += modifier.directedNotches;
        }

        return notches;
    }
    #endregion //IStatusEffectCardValues

    #region ICardLevelUp

    public void ComputeLevelValues(int evoLevel, int level)
    {
        if (UseNotches)
        {
            // Each call stores the result and uses it as the next base, unlike GetValue, which
            // does not store.
            numNotches = levelUpData.ComputeLevelValue(level, numNotches);
        }
        else
        {
            percentageValue = levelUpData.ComputeLevelValue(level, percentageValue);
        }
    }

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    public string GetLevelValueDescription(int evoLEvel, int level)
    {
        if (UseNotches)
        {
            // Notch mode fills a localised template, while percent mode appends a percent sign to
            // the number.
            int numObtainedNotches = levelUpData.ComputeLevelValue(level, numNotches);
            return string.Format("NOTCHES_DURATION".Localise(), numObtainedNotches);
        }
        else
        {
            return levelUpData.ComputeLevelValue(level, percentageValue).ToString() + "%";
        }
    }

    #endregion
}
