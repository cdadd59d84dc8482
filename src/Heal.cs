/*
 * Fixed-amount heal whose Amount is set per level through the level-up interface and is served as
 * DirectedValue.
 */
using UnityEngine;
using Newtonsoft.Json;

[RequireComponent(typeof(CombatantTargeting))]

public class Heal : HealBase, ICardLevelUp
{
	// Amount to heal
	[HideInInspector]
	public int Amount;
	
    public override int DirectedValue
    {
        get
        {
            return Amount;
        }
    }

    public override int GetValue(int evoLevel, int level)
	{
		// With an evo level of -1 only the plain level value is used; otherwise CardManager first
		// combines both levels and the result is passed along with the evo level.
		if (evoLevel == -1)
			return levelUpData.ComputeLevelValue(level);
		
		int computedCardEvoLevel = CardManager.GetComputedCardLevel(evoLevel, level);
		return levelUpData.ComputeLevelValue(evoLevel, computedCardEvoLevel);
	}
	
	#region Interface Implementation

	public void ComputeLevelValues(int evoLevel, int level)
	{
		Amount = GetValue(evoLevel, level);
	}
	
	public LevelUpData GetData()
	{
		return levelUpData.levelUpData;
	}
	
	public string GetLevelValueDescription(int evoLevel, int level)
	{
		return GetValue(evoLevel, level).ToString();
	}
    #endregion
}
