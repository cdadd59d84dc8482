/*
 * Heal that restores a percentage of another amount: the caster's maximum health or, for
 * BaseEffect, a linked Heal's amount. OnCardUsed caches that amount; LockInCachedValue freezes it
 * together with buff factors from matching active modifiers, then drops the link so the cache
 * takes over. DirectedValue rounds amount times percentage over a hundred.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;
using AdvancedInspector;

public class HealBasePercentage : HealBase, ICardLevelUp
{
	/// <summary>
	/// Named by the Inspect attribute on BaseHeal, so that field is only shown for base-effect
	/// percentages.
	/// </summary>
	private bool IsBaseEffectPercentage()
	{
		return (PercentageOf == EPercentageType.BaseEffect);
	}
	
	[Inspect("IsBaseEffectPercentage")]
	public Heal BaseHeal;
	
	// Percentage to heal
	[HideInInspector]
    public float Percentage;

	[JsonProperty("percentageOf")]
    public EPercentageType PercentageOf;

	// Amount to heal
	[SerializeField]
	[HideInInspector]
	private int CachedAmount;
	
	/// <summary>
	/// A linked base heal wins over the cache, so the cache is only read once BaseHeal is cleared
	/// or was never set.
	/// </summary>
	private int Amount
	{
		get
		{
			if (BaseHeal)
				return BaseHeal.Amount;
			
			return CachedAmount;
		}
    }
	
    /// <summary>
    /// Any other percentage type leaves the cache unchanged.
    /// </summary>
    public override void OnCardUsed()
	{
		if (PercentageOf == EPercentageType.CasterMaxHp)
		{
			if (Owner)
			{
				HealthComponent hp = Owner.GetComponent<HealthComponent>();
				if (hp)
				{
					CachedAmount =  hp.MaxHealth;
				}
			}
		}
		else if (PercentageOf == EPercentageType.BaseEffect)
		{
			if (BaseHeal != null)
			{
				CachedAmount = BaseHeal.Amount;
			}
			else
			{
				// A missing base heal is only logged, with the parent name for locating it, and
				// the cache keeps its previous value.
				string debugstring= "HealBasePercentage is missing a base heal: " + this.name;
				if (this.transform.parent != null)
				{
					debugstring = debugstring + " (parent: " + this.transform.parent.name + ")";
				}
				Debug.LogError(debugstring);
			}
		}
	}

	/// <summary>
	/// Recomputes the buff factors, then sets the amount, which takes the place of the one the
	/// percentage type gives.
	/// </summary>
	public void LockInCachedValue(int amount)
	{
		LockInCachedValue();
		CachedAmount = amount;
	}

	public void LockInCachedValue()
	{

		// Buff tags start as this effect's own; for a base effect, tags the base heal already
		// carries are removed below so they are not counted again on top of its BuffedValue.
		List<string> AllBuffTypes = new List<string>();
		AllBuffTypes.AddRange(this.ModifierTypes);

		List<HealthModificationScaler> hms_heal = new List<HealthModificationScaler>();
		List<CardStatsModifier> hms_stats = new List<CardStatsModifier>();

		if (PercentageOf == EPercentageType.CasterMaxHp)
		{
			if (Owner)
			{
				HealthComponent hp = Owner.GetComponent<HealthComponent>();
				if (hp)
				{
					CachedAmount =  hp.MaxHealth;
				}
			}
		}
		else if (PercentageOf == EPercentageType.BaseEffect)
		{
			if (BaseHeal != null)
			{
				CachedAmount = BaseHeal.BuffedValue;
				AllBuffTypes.RemoveAll(x => BaseHeal.ModifierTypes.Contains(x));
			}
		}
		
		// Only the owner's stat modifiers are collected here, and only when the amount does not
		// come from a base heal.
		if (PercentageOf != EPercentageType.BaseEffect && Owner)
		{
            System.Collections.Generic.List<HealthModificationScaler> hms_heal_owner = Owner.GetActiveEffectsOfType<HealthModificationScaler>(true);
			System.Collections.Generic.List<CardStatsModifier> hms_stats_owner = Owner.GetActiveEffectsOfType<CardStatsModifier>(true);

			foreach (CardStatsModifier hm in hms_stats_owner)
			{
				if (hm.ModifierTypes.Count > 0)
				{
					if (hm.Match(AllBuffTypes))
						hms_stats.Add(hm);
				}
			}
		}

		if (this.Card)
		{
			System.Collections.Generic.List<HealthModificationScaler> hms_heal_card = this.Card.GetActiveEffectsOfType<HealthModificationScaler>(true);
			System.Collections.Generic.List<CardStatsModifier> hms_stats_card = this.Card.GetActiveEffectsOfType<CardStatsModifier>(true);

			foreach (HealthModificationScaler hm in hms_heal_card)
			{
				if (hm.ModifierTypes.Count > 0)
				{
					// Only receiving-side scalers on the card count.
					if (hm.Match(AllBuffTypes) && hm.Direction == HealthModificationScaler.ModifierDirection.Receiving)
						hms_heal.Add(hm);
				}
			}

			foreach (CardStatsModifier hm in hms_stats_card)
			{
				if (hm.ModifierTypes.Count > 0)
				{
					if (hm.Match(AllBuffTypes))
						hms_stats.Add(hm);
				}
			}
		}


		// Heal Mods
		this.BuffFactor = HealthModificationScaler.GetCombinedFactor(hms_heal) * CardStatsModifier.GetCombinedFactor(hms_stats);				
		// Absolute bonuses from both groups add up; within the scalers, a shield-mode scaler
		// subtracts the largest shield instead.
		this.BuffAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue(hms_heal) + CardStatsModifier.GetCombinedAbsoluteValue(hms_stats);

		// From here on Amount reads the cache, so later changes to the former base heal no longer
		// count.
		this.BaseHeal = null;

	}
	
	public override int DirectedValue
	{
		get
		{
			// An Amount of 200 at Percentage 15 gives 30.
			int value = (int)Mathf.Round((float)Amount * Percentage * 0.01f);
            return value;
		}
	}

	public override void OnValidate()
	{
		base.OnValidate();
	}
	
	#region Interface Implementation
	
	public override int GetValue( int evoLevel, int level)
	{
		// The percentage is the one of the given level; the evo level does not affect it.
		int percentage = levelUpData.ComputeLevelValueWithoutEvo(level);
		// With a linked base heal, Amount here is its unbuffed Amount.
		return Mathf.RoundToInt((float)Amount * percentage * 0.01f);
	}
	
	public string GetLevelValueDescription(int evoLevel, int level)
	{
		return levelUpData.ComputeLevelValueWithoutEvo(level).ToString();
	}
	
	public void ComputeLevelValues(int evoLevel, int level)
	{
		Percentage = levelUpData.ComputeLevelValueWithoutEvo(level);
	}
	
	public override string GetEffectDescription(Targeting targeting, bool active)
	{
		// An info override replaces every generated description.
		if (InfoOverride != string.Empty)
			return InfoOverride.Localise();
		
		if (PercentageOf == EPercentageType.BaseEffect)
        {
			return base.GetEffectDescription(targeting, active);
		}
		else
		{
			// The key gets the percentage type's name in upper case, e.g. CasterMaxHp gives
			// EFFECT_HEAL_PCT_CASTERMAXHP.
			string text = "EFFECT_HEAL_PCT";
			text = text + "_" + PercentageOf.ToString().ToUpper();
			
			return text.Localise();
		}
	}
	
	public LevelUpData GetData()
	{
		return levelUpData.levelUpData;
	}
	#endregion
}
