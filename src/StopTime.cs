/*
 * Abstract card effect that holds a notch count and scales it with card level through levelUpData.
 */
using UnityEngine;
using Newtonsoft.Json;

[AddComponentMenu("Card/Effects/Stop Time")]
public abstract class StopTime : CardEffectBase, ICardLevelUp
{
    [JsonProperty]
    public int numNotches = 0;

    [JsonProperty]
    public LevelUpData levelUpData;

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
    /// Display only: it passes numNotches as the base value and returns the result without storing
    /// it.
    /// </summary>
    public float GetValue(int level)
    {
        // for displayng in the GUI
        return levelUpData.ComputeLevelValue(level, numNotches);
    }
    #endregion //IStatusEffectCardValues

    #region ICardLevelUp

    public void ComputeLevelValues(int evoLevel, int level)
    {
        // Stores the result back into numNotches, so each later call feeds the previous result in
        // as its base.
        numNotches = levelUpData.ComputeLevelValue(level, numNotches);
    }

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    public string GetLevelValueDescription(int evoLevel, int level)
    {
        return levelUpData.ComputeLevelValue(level, numNotches).ToString();
    }

    #endregion
}
