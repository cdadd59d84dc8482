/*
 * Damage effect whose serialized Damage is positive, while GetValue and DirectedValue report it
 * negated, which is the sign HealthModifier treats as damaging. Values come from the level-up
 * data. The effect also relays damage-factor changes to the registered percentage effects.
 */
using UnityEngine;
using UnityEngine.Serialization;
using System.Collections.Generic;
using Newtonsoft.Json;

public class DealDamage : DealDamageBase, ICardLevelUp
{
    [HideInInspector]
    public int Damage;
    private List<DealBaseDamagePercentage> damageChangeNotifies;

    public override int DirectedValue { get { return -Damage; } }

    void Start()
    {
    }

    #region IMappableValue
    public override int GetValue(int evoLevel, int level)
    {
        // An evoLevel of -1 means the level is computed without evolution data.
        if( evoLevel == -1 )
        {
           return -levelUpData.ComputeLevelValueWithoutEvo(level);
        }
        
        // The evolution and plain level are merged into one card level before the lookup.
        int cardLevel = CardManager.GetComputedCardLevel(evoLevel, level);
        return -levelUpData.ComputeLevelValue(evoLevel, cardLevel);
    }
    #endregion

    #region ICardLevelUp
    public void ComputeLevelValues(int evoLevel, int level)
    {
        // Negating GetValue stores a positive amount. For example, GetValue -12 gives Damage 12.
        Damage = -GetValue(evoLevel, level);
    }

    public string GetLevelValueDescription(int evoLevel, int level)
    {
        return (-GetValue(evoLevel, level)).ToString();
    }

    public LevelUpData GetData()
    {
        return levelUpData.levelUpData;
    }
    #endregion

    /// <summary>
    /// The list is created lazily, so NotifyOfDamageChange does nothing until something has
    /// registered.
    /// </summary>
    public void AddItemToNotifyOfDamageChange(DealBaseDamagePercentage pct)
    {
        if (damageChangeNotifies == null)
        {
            damageChangeNotifies = new List<DealBaseDamagePercentage>();
        }
        damageChangeNotifies.Add(pct);
    }

    public void NotifyOfDamageChange(float factor)
    {
        if (damageChangeNotifies != null)
        {
            foreach (DealBaseDamagePercentage pct in damageChangeNotifies)
            {
                pct.NotifyOfDamageChange(factor);
            }
        }
    }
}
