/*
 * Computes values that grow with level from a base value, per-entry coefficients and per-level
 * overrides, adding the coefficients of the matching category entry fetched from Globals.
 * LevelUpData sums a per-level step, so the total grows quadratically with level. The evo-modifier
 * subclass instead grows linearly with level, at a rate raised by evolution level. When Globals is
 * absent, every computation returns its base unchanged.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;

[System.Serializable]
public class LevelUpData
{
	[SerializeField]
	[JsonPropertyAttribute]
	private string category;

	[JsonIgnoreAttribute]
	public string Category { get { return category; } }

	[System.Serializable]
	public class OverrideDictionary : UDictionary<int, float>
	{
	}

	// per-level modifier
	public float a;
	public float b;
	public OverrideDictionary overrides;
	
	// category-based modifier
	private LevelUpData globalsData;
	
	// caching stuff
	private bool cacheGlobalsData = true;

	public LevelUpData()
	{
	}

	public LevelUpData(string c)
	{
		category = c;
	}

	public int ComputeLevelValue(int level, int base_value)
	{
		// The cast truncates toward zero, unlike the rounding in the evo subclass.
		return (int)ComputeLevelValue(level, (float)base_value);
	}
	
	/// <summary>
	/// Each level i below the target adds b + a(2i+1), giving base + level*b + a*level^2; for a=1,
	/// b=2, level 3 and base 10, the steps add 3, 5 and 7 for 25. An override for step i replaces
	/// that step, with the entry's own overrides checked before the category's, and an override
	/// keyed at the target level is added on top.
	/// </summary>
	public float ComputeLevelValue(int level, float base_value)
	{
		Globals globals = Globals.GetGlobals();
		if (globals == null)
		{
			return base_value;
		}

		float a_mod = a;
		float b_mod = b;

		// The category entry is cached once found; a null lookup is retried on the next call.
		if (category != null && category != string.Empty && globalsData == null)
		{
			globalsData = globals.GetLevelUpData(category);
		}

		// Skipping itself stops an entry that Globals returns for its own category from doubling
		// its own coefficients.
		if (globalsData != null && globalsData != this)
		{
			a_mod += globalsData.a;
			b_mod += globalsData.b;
		}

		float computedValue = base_value;

		for (int i = 0; i < level; ++i)
		{
			if (overrides != null && overrides.ContainsKey(i))
			{
				computedValue += overrides[i];
			}
			else if (globalsData != null && globalsData.overrides != null && globalsData.overrides.ContainsKey(i))
			{
				computedValue += globalsData.overrides[i];
			}
			else
			{
				computedValue += b_mod + 2.0f * a_mod * i + a_mod;
			}
		}

		if (overrides != null && overrides.ContainsKey(level))
		{
			computedValue += overrides[level];
		}
		else if (globalsData != null && globalsData.overrides != null && globalsData.overrides.ContainsKey(level))
		{
			computedValue += globalsData.overrides[level];
		}

		return computedValue;
	}
	
	public override string ToString()
	{
		return category;
	}
}

[System.Serializable]
public class LevelUpDataWithBaseIntValue
{
	public int baseValue;
	public LevelUpData levelUpData;
	
	private int? globalsValue;

	/// <summary>
	/// The category base from Globals is fetched on the first call made while Globals exists and
	/// cached; later changes to Globals are not seen.
	/// </summary>
	public int GetBaseValue()
	{
		Globals globals = Globals.GetGlobals();
		if (globalsValue == null && globals != null)
		{
			int globals_base_value = 0;
			globals.GetBaseIntValue(levelUpData.Category, ref globals_base_value);
			globalsValue = globals_base_value;
		}
		
		// With no Globals yet, the category part is zero and only baseValue is returned.
		return globalsValue.GetValueOrDefault() + baseValue;
	}
	
	public int ComputeLevelValue(int level)
	{
		return (int)levelUpData.ComputeLevelValue(level, (float)GetBaseValue());
	}
	
	public float ComputeFloatLevelValue(int level)
	{
		return levelUpData.ComputeLevelValue(level, (float)GetBaseValue());
	}
	
	public override string ToString()
	{
		if (levelUpData != null)
		{			
			return levelUpData.Category;
		}
		
		return "null";
	}
}

[System.Serializable]
public class LevelUpDataWithBaseIntValueAndEvoModifier : LevelUpDataWithBaseIntValue
{
	public float evoModifier;

	// modifier
	private LevelUpDataWithBaseIntValueAndEvoModifier globalsLevelUpDataWithBaseIntAndEvoModifier;
	private LevelUpData globalsLevelUpData;

	// caching stuff
	private bool cacheGlobalsDataWithBaseIntAndEvoModifier = true;
	private bool cacheGlobalsData = true;

	public int ComputeLevelValueWithoutEvo(int level)
	{
		return ComputeLevelValue(level);
	}
	
	public int ComputeLevelValue(int evoLevel, int level)
	{
		return Mathf.RoundToInt(ComputeLevelValue(evoLevel, level, GetBaseValue()));
	}
	
	private float ComputeLevelValue(int evoLevel, int level, int base_value)
	{
		Globals globals = Globals.GetGlobals();
		if (globals == null)
		{
			return base_value;
		}

		float a_mod = levelUpData.a;
		float b_mod = levelUpData.b;
		float c_mod = evoModifier;

		if (cacheGlobalsDataWithBaseIntAndEvoModifier)
		{
			// Both lookups run only once, even when they return null, so entries added to Globals
			// later are ignored.
			globalsLevelUpDataWithBaseIntAndEvoModifier = globals.GetLevelUpDataWithBaseIntValueAndEvoModifier(levelUpData.Category);
			cacheGlobalsDataWithBaseIntAndEvoModifier = false;
		}

		// By reference: the category's evo entry is used only when it wraps a different
		// LevelUpData; otherwise the plain category entry supplies a and b.
		if (globalsLevelUpDataWithBaseIntAndEvoModifier != null && globalsLevelUpDataWithBaseIntAndEvoModifier.levelUpData != levelUpData)
		{
			a_mod += globalsLevelUpDataWithBaseIntAndEvoModifier.levelUpData.a;
			b_mod += globalsLevelUpDataWithBaseIntAndEvoModifier.levelUpData.b;
			c_mod += globalsLevelUpDataWithBaseIntAndEvoModifier.evoModifier;
		}
		else
		{
			if (cacheGlobalsData)
			{
				globalsLevelUpData = globals.GetLevelUpData(levelUpData.Category);
				cacheGlobalsData = false;
			}

			if (globalsLevelUpData != null)
			{
				a_mod += globalsLevelUpData.a;
				b_mod += globalsLevelUpData.b;
			}
		}
		
		// Linear in level: for base 10, b=2, evoModifier 0.5, evoLevel 2 and level 4, the rate is
		// 3 and the result is 22.
		float computedModValue = b_mod + c_mod * evoLevel;
		float computedValue = base_value + computedModValue * level;
		
		return computedValue;
	}
}
