/*
 * Caps how many PerkActivators on the same object fire. ComputeLevelValues stores the maximum for
 * a level, and PerkUp discards activators at random until that many remain, then forces each
 * survivor silently. MaxNumToPerk starts at zero, so PerkUp before ComputeLevelValues forces none.
 */
using UnityEngine;
using Newtonsoft.Json;
using AdvancedInspector;
using System.Linq;
using System;

public class PerkRandomiser : ConfigResource, ICardLevelUp
{
    [JsonProperty]
    public LevelUpDataWithBaseIntValue levelUpData;




    /// <summary>
    /// Ensures the editor never holds a null level-up block, creating both nested objects when
    /// missing.
    /// </summary>
    private void OnValidate()
    {
        if (levelUpData == null)
        {
            levelUpData = new LevelUpDataWithBaseIntValue();
            levelUpData.levelUpData = new LevelUpData();
        }
    }


    int MaxNumToPerk;

    public void ComputeLevelValues(int evoLevel, int level)
    {
        MaxNumToPerk = levelUpData.ComputeLevelValue(level);
    }

    public LevelUpData GetData()
    {
        return levelUpData.levelUpData;
    }


    public string GetLevelValueDescription(int evoLevel, int level)
    {

        string n = levelUpData.ComputeLevelValue(level).ToString();

        var all_perks_on_object = GetComponents<PerkActivator>().ToList();

        return string.Format("{0}/{1}", n, all_perks_on_object.Count);

    }

    public void PerkUp()
    {

        var all_perks_on_object = GetComponents<PerkActivator>().ToList();

        //cull nos
        while (all_perks_on_object.Count > MaxNumToPerk && all_perks_on_object.Count > 0)
        {
            int i = UnityEngine.Random.Range(0, all_perks_on_object.Count);
            all_perks_on_object.RemoveAt(i);
        }

        Debug.Log("PerkRandomiser choosing " + all_perks_on_object.Count + " perks");
        for (int i = 0; i < all_perks_on_object.Count; i++)
        {
            Debug.Log("PerkRandomiser: " + all_perks_on_object[i].name);
            all_perks_on_object[i].ForcePerk(true);
        }

    }
}
