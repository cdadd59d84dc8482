/*
 * Card effect that carries one stat change, either absolute or percentage as chosen by
 * UseAbsoluteValue, plus a list of tags that decide which cards it applies to. Awake and
 * ComputeLevelValues derive Value and Factor from the serialized values, and the static helpers
 * fold a list of these modifiers into one summed absolute value and one combined factor.
 * ModifierTypes is rebuilt from BuffTypes by UpdateModifiers or by OnCardFinished, and Match tests
 * a tag list against it. Descriptions are built as localisation keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;
using Newtonsoft.Json;

[AdvancedInspector(true)]
[AddComponentMenu("Card/Effects/DeckEffectors/CardStatsModifier")]
public class CardStatsModifier : CardEffectBase, IDataChanged, ICardLevelUp
{
    /// <summary>
    /// Selects which of AbsoluteValue or PercentageValue is in use; IsAbsolute and IsPercentage
    /// show only the matching field in the inspector.
    /// </summary>
    [JsonProperty("useAbsoluteValue")]
    public bool UseAbsoluteValue;
    [JsonProperty("percentageValue")]
    [Inspect("IsPercentage")]
    public float PercentageValue;
    /// <summary>
    /// Holds a fraction rather than a multiplier: PercentageValue 20 gives 0.2. GetCombinedFactor
    /// adds these fractions onto 1.
    /// </summary>
    private float _Factor;
    [JsonProperty("absoluteValue")]
    [Inspect("IsAbsolute")]
    public int AbsoluteValue;
    private int _Value;

    [JsonProperty]
    public LevelUpData levelUpData;
    public List<BuffType> BuffTypes;
    [ReadOnly]
    [JsonProperty("modifierTypes")]
    public List<string> ModifierTypes;

    public float Factor{
        get { return _Factor; }
        set { _Factor = value; }
    }

    public int Value
    {
        get { return _Value; }
        set { _Value = value; }
    }
    
    private  bool IsAbsolute()
    {
        return UseAbsoluteValue;
    }

    private  bool IsPercentage()
    {
        return !UseAbsoluteValue;
    }

    #region IDataChanged
    public event GenericEventHandler OnDataChanged;
    public void DataChanged()
    {
    }
    #endregion

    /// <summary>
    /// Rebuilds the tags from the passed-in buff types first, then from this effect's own
    /// BuffTypes, skipping empty tags and keeping duplicates. Returns true when the new ordered
    /// sequence differs from the old one, so the same tags in a different order also count as a
    /// change.
    /// </summary>
    public bool UpdateModifiers(List<BuffType> buff_types)
    {
        // The old list is copied before Clear so the comparison below still has the previous
        // contents.
        var cachedModifiers = new List<string>();
        cachedModifiers.AddRange(ModifierTypes);

        ModifierTypes.Clear();
        foreach(var type in buff_types)
        {
            var tag = type.GetTag();
            if (tag != string.Empty)
            {
                ModifierTypes.Add(tag);
            }
        }
        foreach (var type in BuffTypes)
        {
            var tag = type.GetTag();
            if (tag != string.Empty)
            {
                ModifierTypes.Add(tag);
            }
        }

        /* Assume we need to redraw */
        bool redraw = false;
        if (!ModifierTypes.SequenceEqual(cachedModifiers))
        {
            redraw = true;
        }

        return redraw;
    }

    public float GetPercentageValue(int level)
    {
        return levelUpData.ComputeLevelValue(level, PercentageValue);
    }

    public int GetAbsoluteValue(int level)
    {
        return levelUpData.ComputeLevelValue(level, AbsoluteValue);
    }

    /// <summary>
    /// Restores the neutral state: a factor of 1 and an absolute value of 0.
    /// </summary>
    protected override void Reset()
    {
        base.Reset();

        _Factor = 1.0f;
        _Value = 0;
    }



    /// <summary>
    /// Sums Value over the absolute-mode modifiers only. For example, values 3 and -1 give 2; an
    /// empty list gives 0.
    /// </summary>
    public static int GetCombinedAbsoluteValue(List<CardStatsModifier> scalers)
    {
        int val = 0;
        foreach (CardStatsModifier modifier in scalers)
        {
            if (modifier.UseAbsoluteValue)
            {
                val += modifier.Value;
            }
        }
        return val;
    }

    /// <summary>
    /// Starts at 1 and adds each percentage-mode modifier's Factor, then clamps at 0. For example,
    /// factors 0.2 and -0.5 give 0.7, while -0.6 and -0.6 give -0.2, which is clamped to 0.
    /// </summary>
    public static float GetCombinedFactor(List<CardStatsModifier> scalers)
    {
        float factor = 1;
		foreach(CardStatsModifier modifier in scalers)
		{
			if (!modifier.UseAbsoluteValue)
			{
				factor += modifier.Factor;
			}
		}

		return Mathf.Max(0, factor);
    }

    #region ICardLevelUp
    /// <summary>
    /// Writes the levelled value back into the serialized field and derives Value or Factor from
    /// it. Only the branch for the active mode changes anything.
    /// </summary>
    public void ComputeLevelValues(int evoLevel, int level)
    {
        if (UseAbsoluteValue)
        {
            AbsoluteValue = levelUpData.ComputeLevelValue(level, AbsoluteValue);
            Value = AbsoluteValue;
        }
        else
        {
            PercentageValue = levelUpData.ComputeLevelValue(level, PercentageValue);
            Factor = PercentageValue / 100f;
        }
    }

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    /// <summary>
    /// Adds a "+" only to positive results, so zero and negative values rely on ToString alone. For
    /// example, 15 gives "+15" and a percentage of -10 gives "-10%".
    /// </summary>
    public string GetLevelValueDescription(int evoLevel, int level)
    {
        if (UseAbsoluteValue)
        {
            int val = levelUpData.ComputeLevelValue(level, AbsoluteValue);
            return (val > 0) ? "+" + val.ToString() : val.ToString();
        }

        float perc = levelUpData.ComputeLevelValue(level, PercentageValue);
        return (perc > 0) ? "+" + perc.ToString() + "%" : perc.ToString() + "%";
    }
    #endregion

    /// <summary>
    /// Derives both Value and Factor whatever the mode, so the combine helpers find either one
    /// ready.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        Factor = PercentageValue / 100f;
        Value = AbsoluteValue;
    }

    /// <summary>
    /// Rebuilds the tags from the card that just finished. For a buff type tied to the previous
    /// card, Different adds the two categories other than the finished card's, and any other
    /// setting adds the card's own category. For example, a finished attack with Different adds
    /// HEAL and SHIELD. A card that is not an attack and whose DefenseType is neither Heal nor
    /// Shield adds nothing for that buff type. Other buff types add their own tag unless it is
    /// empty.
    /// </summary>
    public override void OnCardFinished(Card c)
    {
        ModifierTypes.Clear();
        foreach (BuffType type in BuffTypes)
        {
            if (type.IsPreviousCardType())
            {
                if (type.PreviousCardType == BuffType.EPreviousCard.Different)
                {
                    if (c.IsAttack())
                    {
                        ModifierTypes.Add("HEAL");
                        ModifierTypes.Add("SHIELD");
                    }
                    else if (c.DefenseType == Card.ECardDefenseType.Heal)
                    {
                        ModifierTypes.Add("SHIELD");
                        ModifierTypes.Add("ATTACK");
                    }
                    else if (c.DefenseType == Card.ECardDefenseType.Shield)
                    {
                        ModifierTypes.Add("ATTACK");
                        ModifierTypes.Add("HEAL");
                    }
                }
                else
                {
                    if (c.IsAttack())
                    {
                        ModifierTypes.Add("ATTACK");
                    }
                    else if (c.DefenseType == Card.ECardDefenseType.Heal)
                    {
                        ModifierTypes.Add("HEAL");
                    }
                    else if (c.DefenseType == Card.ECardDefenseType.Shield)
                    {
                        ModifierTypes.Add("SHIELD");
                    }
                }
            }
            else
            {
                var tag = type.GetTag();
                if (tag != string.Empty)
                {
                    ModifierTypes.Add(tag);
                }
            }
        }
    }

    /// <summary>
    /// True when no tags are set, or when the input shares at least one tag with ModifierTypes.
    /// </summary>
    public bool Match(List<string> modifiers)
    {
        return (ModifierTypes.Count == 0 || modifiers.Intersect(ModifierTypes).Count() > 0);
    }

	#region CardEffectBase 
	/// <summary>
	/// Ignores the level arguments and returns the stored value. A percentage is returned without
	/// the "%" that GetLevelValueDescription adds.
	/// </summary>
	public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
	{
		if (IsAbsolute())
		{
			return (AbsoluteValue > 0) ? "+" + AbsoluteValue.ToString() : AbsoluteValue.ToString();
		}
		return (PercentageValue > 0) ? "+" + PercentageValue.ToString() : PercentageValue.ToString();
	}

    /// <summary>
    /// Checks sources in order: a card-of-the-week buff, then InfoOverride, then the card
    /// targeting's DeckEffectorText. Otherwise it builds EFFECT_CARDSTATSMODIFY followed by an
    /// underscore and the tag for each buff type, so an empty tag still adds an underscore.
    /// </summary>
    public override string GetEffectDescription(Targeting targeting, bool active)
    {
		for (int i = 0; i < BuffTypes.Count; ++i)
		{
			if (BuffTypes[i].IsCardOfTheWeek())
			{
				return "CARD_OF_THE_WEEK_BUFF".Localise();
			}
		}

        if (InfoOverride != null && InfoOverride != string.Empty)
        {
            return InfoOverride.Localise();
        }

		CardTargeting ct = targeting as CardTargeting;
		if (ct && ct.DeckEffectorText != null)
		{
			return ct.DeckEffectorText.Localise();
		}

        // The builder is shared, so it is cleared here or it would still hold the previous text.
        StringBuilder.Remove(0, StringBuilder.Length);
        StringBuilder.Append("EFFECT_CARDSTATSMODIFY");
        
        for (int i = 0; i < BuffTypes.Count; ++i)
        {
            StringBuilder.Append("_");
            StringBuilder.Append(BuffTypes[i].GetTag());
        }
        return StringBuilder.ToString().Localise();
    }
	#endregion
}
