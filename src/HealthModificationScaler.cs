/*
 * Base for effects that scale damage or healing by a factor or shift it by an absolute amount. Two
 * flags put each instance in percentage, absolute or current-shield mode, and subclasses turn the
 * configured numbers into Factor and Value through ComputeFactor and ComputeDamage.
 * UpdateModifiers builds the ModifierTypes tags that the Match overloads test; the static
 * combiners merge a list of scalers into one factor and one absolute sum. The rest yields level
 * values and localised info and description text.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using AdvancedInspector;


[AdvancedInspector(InspectDefaultItems = true)]
public abstract class HealthModificationScaler : CardEffectBase, ICardLevelUp, IDataChanged
{         
    /// <summary>
    /// Reset sets this to 1.0, which adds nothing in GetCombinedFactor.
    /// </summary>
    private float _Factor;
	
    private int _Value;

    /// <summary>
    /// Shield mode wins over UseAbsoluteValue everywhere: absolute amounts then come from the
    /// largest active shield on the parent combatant.
    /// </summary>
    [JsonProperty("useCurrentShieldValue")]
    public bool UseCurrentShieldValue;
    
    [Inspect("DoesNotUseCurrentShieldValue")]
    [JsonProperty("useAbsoluteValue")]
    public bool UseAbsoluteValue;

    [Inspect("IsPercentage")]
    [JsonProperty("percentageValue")]
    public float PercentageValue;
	
    [Inspect("IsAbsolute")]
    [JsonProperty("absoluteValue")]
    public int AbsoluteValue;

    /// <summary>
    /// Configured buff types; UpdateModifiers appends their tags after the incoming ones, and
    /// Match(Combatant) reads their status-effect conditions.
    /// </summary>
    public List<BuffType> BuffTypes;

    /// <summary>
    /// An empty tag list matches anything in both Match overloads that read it.
    /// </summary>
    [ReadOnly]
    [JsonProperty("modifierTypes")]
    public List<string> ModifierTypes;

	[JsonProperty]
	public LevelUpData levelUpData;

    public enum EModifierType
    {
        Damage,
        Healing
    }
    public enum ModifierDirection
    {
        Dealing,
        Receiving
    }

    public abstract ModifierDirection Direction
    {
        get;
    }

    public abstract EModifierType ModifierType
    {
        get;
    }
		
	public bool UseAbsoluteOrShieldValue()
	{
        return (UseAbsoluteValue || UseCurrentShieldValue);
	}


    private bool DoesNotUseCurrentShieldValue()
    {
        return !UseCurrentShieldValue;
    }

    private bool UsesCurrentShieldValue()
    {
        return UseCurrentShieldValue;
    }
	
    /// <summary>
    /// Exactly one of IsAbsolute, IsPercentage and UsesCurrentShieldValue holds for any flag pair,
    /// so the inspector shows only the matching field.
    /// </summary>
    private bool IsAbsolute()
    {
        return UseAbsoluteValue && !UseCurrentShieldValue;
    }

    private bool IsPercentage()
    {
        return !UseAbsoluteValue && !UseCurrentShieldValue;
    }

    public float GetPercentageValue(int level)
    {
        return levelUpData.ComputeLevelValue(level, PercentageValue);
    }
	
    /// <summary>
    /// Zero when there is no parent combatant or it has no active shields.
    /// </summary>
    private int GetMaxShieldValue()
    {
        int max = 0;

        Combatant target = GetComponentInParent<Combatant>();
        if(target != null)
        {
            List<Shield> shields = target.GetActiveEffectsOfType<Shield>(false);

            for(int i = 0; i < shields.Count; ++i)
            {
                int shieldvalue = shields[i].BuffedValue;
                if (shieldvalue > max)
                    max = shieldvalue;
            }
        }

        return max;
    }

    /// <summary>
    /// In shield mode the level plays no part.
    /// </summary>
    public int GetAbsoluteOrShieldValue(int level)
    {
        if (UseCurrentShieldValue)
            return GetMaxShieldValue();

        return levelUpData.ComputeLevelValue(level, AbsoluteValue);
    }
	
    public event GenericEventHandler OnDataChanged;
    public void DataChanged() { }

    /// <summary>
    /// Rebuilds ModifierTypes from the given buff types, then the configured ones, dropping empty
    /// tags, and reports whether the list changed; order counts, so reordered tags also return
    /// true.
    /// </summary>
    public bool UpdateModifiers(List<BuffType> buff_types)
    {
        List<string> oldModifierTypes = new List<string>();
        oldModifierTypes.AddRange(ModifierTypes);

        ModifierTypes.Clear();
        
        if(buff_types != null)
        {
            foreach (BuffType bt in buff_types)
            {
                string tag = bt.GetTag();
                if (tag != string.Empty)
                {
                    ModifierTypes.Add(tag);
                }
            }
		}

        foreach (BuffType bt in BuffTypes)
        {
            string tag = bt.GetTag();
            if (tag != string.Empty)
            {
                ModifierTypes.Add(tag);
            }
        }

        bool bHasChanged = false;
        if(!ModifierTypes.SequenceEqual(oldModifierTypes))
        {
            bHasChanged = true;
        }

        return bHasChanged;
    }
    
	
	protected override void Reset()
	{
		base.Reset();
	
		_Factor = 1.0f;
		
        ModifierTypes = new List<string>();
	}

    public float Factor
    {
        get
        {
            return _Factor;
        }

        set
        {
            _Factor = value;
        }
    }

    public int Value
    {
        get
        {
            return _Value;
        }

        set
        {
            _Value = value;
        }
    }
		
    public abstract void ComputeFactor();
    public abstract void ComputeDamage();

    /// <summary>
    /// True when this scaler has no tags or shares at least one with the modifier, e.g. tags [A]
    /// match [A, B] but not [C].
    /// </summary>
    public bool Match(HealthModifier hm)
    {
        return (ModifierTypes.Count == 0 || hm.ModifierTypes.Intersect(ModifierTypes).Count() > 0);
    }

    /// <summary>
    /// True only if some configured buff type requires an applied status effect and the combatant
    /// carries an active effect of that status; ModifierTypes play no part.
    /// </summary>
    public bool Match(Combatant c)
    {
        for (int i = 0; i < this.BuffTypes.Count; ++i)
        {
            if (BuffTypes[i].TargetType == BuffType.EBuffType.HasStatusEffectApplied)
            {
                List<CardEffectBase> effects = c.GetActiveEffectsOfType<CardEffectBase>(false);
                for (int j = 0; j < effects.Count; ++j)
                {
                    if (effects[j].StatusEffectType == BuffTypes[i].StatusEffect)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public bool Match(List<string> modifiers)
    {
        return (ModifierTypes.Count == 0 || modifiers.Intersect(ModifierTypes).Count() > 0);
    }

    public override void Update()
    {
        base.Update();
    }

    /// <summary>
    /// Adds AbsoluteValue for absolute-mode scalers and subtracts the largest shield for
    /// shield-mode ones; percentage scalers add nothing. Absolutes 10 and 5 plus a shield scaler
    /// facing a 30 shield give -15.
    /// </summary>
    public static int GetCombinedAbsoluteValue(List<HealthModificationScaler> scalers)
    {
        int value = 0;
        foreach (HealthModificationScaler hms in scalers)
        {
            if (hms.UseCurrentShieldValue)
            {
                value -= hms.GetMaxShieldValue();
            }
            else if (hms.UseAbsoluteValue)
            {
                value += hms.AbsoluteValue;
            }
        }

        return value;
    }

    /// <summary>
    /// Sums each non-absolute scaler's offset from one, so 1.2 and 0.7 give 0.9, not 0.84, floored
    /// at zero. Shield-mode scalers count unless UseAbsoluteValue is also set.
    /// </summary>
    public static float GetCombinedFactor(List<HealthModificationScaler> scalers)
    {          
        float factor = 1.0f;
        foreach (HealthModificationScaler hms in scalers)
        {
            if (!hms.UseAbsoluteValue)
            {
                factor += hms.Factor - 1.0f;
            }
        }
               
        return Mathf.Max(0, factor);
    }
	
	/// <summary>
	/// The level value overwrites the configured number and only the part the mode uses is
	/// recomputed; a second call starts from the already levelled number.
	/// </summary>
	public virtual void ComputeLevelValues(int evoLevel, int level)
	{
        if (UseCurrentShieldValue)
        {
            AbsoluteValue = GetMaxShieldValue();
            ComputeDamage();
        }
        else if (UseAbsoluteValue)
		{
			AbsoluteValue = levelUpData.ComputeLevelValue(level, AbsoluteValue);
			ComputeDamage();
		}
		else
		{
			PercentageValue = levelUpData.ComputeLevelValue(level, PercentageValue);
			ComputeFactor();
		}
	}
	
	public LevelUpData GetData()
	{
		return levelUpData;
	}
	
	/// <summary>
	/// Percentages keep at most one decimal, e.g. 12.5 gives "12.5%" and 12.0 gives "12%".
	/// </summary>
	public string GetLevelValueDescription(int evoLevel, int level)
	{
        if (UseCurrentShieldValue)
            return levelUpData.ComputeLevelValue(level, GetMaxShieldValue()).ToString();
        else if (UseAbsoluteValue)
            return levelUpData.ComputeLevelValue(level, AbsoluteValue).ToString();
        else
            return levelUpData.ComputeLevelValue(level, PercentageValue).ToString("0.#") + "%";
    }

    /// <summary>
    /// Info text reads the raw configured numbers, not level values; positive ones get a plus sign,
    /// and shield mode always does, even at zero.
    /// </summary>
    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        if (UseCurrentShieldValue)
        {
            return string.Format("+{0}", GetMaxShieldValue());
        }
        else if (IsAbsolute())
        {
            if (AbsoluteValue > 0)
            {
                return string.Format("+{0}", AbsoluteValue);
            }
            return string.Format("{0}", AbsoluteValue);
        }
        else
        {
            string text = PercentageValue.ToString("0.#");
            if (PercentageValue > 0.0f)
            {
                return string.Format("+{0}%", text);
            }

            return string.Format("{0}%", text);
        }
    }

    public override string GetEffectDescription(Targeting targeting, bool active)
    {
        if (InfoOverride != null && InfoOverride != string.Empty)
            return InfoOverride.Localise();

        // Cleared so that text from an earlier call is not carried into this key.
        StringBuilder.Remove(0, StringBuilder.Length);

        // Plain stat buffs build a key from the subclass and buff tags; the status types below use
        // fixed keys with an _ACTIVE variant, and any other status type leaves the key empty.
        if (StatusEffectType == Card.ECardEffect.None || StatusEffectType == Card.ECardEffect.DefenceDown || StatusEffectType == Card.ECardEffect.DefenceUp || StatusEffectType == Card.ECardEffect.AttackUp || StatusEffectType == Card.ECardEffect.AttackDown)
        {
            string effect = string.Empty;

            // The DefenseUp and DefenseDown checks run after the first chain and overwrite its
            // key; a Healing-type scaler other than HealingReceivedUp gets an empty key.
            if (ModifierType == EModifierType.Damage)
            {
                if (this as HealingReceivedUp)
                {
                    effect = "EFFECT_HEALING_RECEIVED_UP";
                }
                else if (this as CombatantAttackUp)
                {
                    effect = "EFFECT_ATTACKUP";
                }
                else if (this as CombatantAttackDown)
                {
                    effect = "EFFECT_ATTACKDOWN";
                }

                if (this as DefenseUp)
                {
                    effect = "EFFECT_DEFENCEUP";
                }
                else if (this as DefenseDown)
                {
                    effect = "EFFECT_DEFENCEDOWN";
                }
            }
            else if (this as HealingReceivedUp)
            {
                effect = "EFFECT_HEALING_RECEIVED_UP";
            }

            // Each tag follows an underscore, so EFFECT_DEFENCEUP with tags A and B becomes
            // EFFECT_DEFENCEUP_A_B.
            if (this.BuffTypes.Count >= 1)
            {
                StringBuilder.Append(effect);
                for (int i = 0; i < this.BuffTypes.Count; ++i)
                {
                    StringBuilder.Append("_");
                    StringBuilder.Append(this.BuffTypes[i].GetTag());
                }
            }
            else
            {
                StringBuilder.Append(effect);
            }

        }
        else if (StatusEffectType == Card.ECardEffect.Wet)
        {
            if (active)
                StringBuilder.Append("EFFECT_WET_ACTIVE");
            else
                StringBuilder.Append("EFFECT_WET");
        }
        else if (StatusEffectType == Card.ECardEffect.Terra)
        {
            if (active)
                StringBuilder.Append("EFFECT_TERRA_ACTIVE");
            else
                StringBuilder.Append("EFFECT_TERRA");
        }
        else if (StatusEffectType == Card.ECardEffect.Oil)
        {
            if (active)
                StringBuilder.Append("EFFECT_OIL_ACTIVE");
            else
                StringBuilder.Append("EFFECT_OIL");
        }
        else if (StatusEffectType == Card.ECardEffect.Darken)
        {
            if (active)
                StringBuilder.Append("EFFECT_DARKEN_ACTIVE");
            else
                StringBuilder.Append("EFFECT_DARKEN");
        }
        else if (StatusEffectType == Card.ECardEffect.Storm)
        {
            if (active)
                StringBuilder.Append("EFFECT_STORM_ACTIVE");
            else
                StringBuilder.Append("EFFECT_STORM");
        }

        // If localising yields an empty string, the base description is used.
        string formatted = StringBuilder.ToString().Localise();
        if (formatted != string.Empty)
            return formatted;

        return base.GetEffectDescription(targeting, active);
    }
}
