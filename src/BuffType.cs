/*
 * Serializable filter naming one kind of card or combat property that a buff is aimed at, where
 * TargetType decides which of the other fields matters. The Is* predicates serve as
 * AdvancedInspector visibility callbacks so that only the field for the chosen type is shown, and
 * StatusEffect appears for both status-related types. GetTag turns the selection into an
 * upper-case tag, and ToString gives a readable label. Fields that do not match TargetType keep
 * their values but are ignored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BuffType
{
    public enum EBuffType
    {
        CardType,
        AttackType,
        DefenseType,
        Element,
        CardSpeed,
        StatusEffect,
        HasStatusEffectApplied,
        CardOfTheWeek,
        LimitBreak,
        TargetingMode,
        PreviousCardType,
        DamageOverTime
    }
    /// <summary>
    /// Selects which of the following fields GetTag and ToString read.
    /// </summary>
    public EBuffType TargetType;

    [AdvancedInspector.Inspect("IsCardType")]
    public Card.ECardType CardType;

    [AdvancedInspector.Inspect("IsAttackType")]
    public Card.ECardAttackType AttackType;

    [AdvancedInspector.Inspect("IsDefenseType")]
    public Card.ECardDefenseType DefenseType;

    [AdvancedInspector.Inspect("IsElement")]
    public Card.ECardElement Element;

    /// <summary>
    /// Free string whose inspector choices are restricted to the "CardSpeeds" user-defined enum
    /// through RestrictCardSpeeds.
    /// </summary>
    [AdvancedInspector.Inspect("IsCardSpeed")]
    [AdvancedInspector.Restrict("RestrictCardSpeeds")]
    public string CardSpeed;

    [AdvancedInspector.Inspect("IsStatusEffect")]
    public Card.ECardEffect StatusEffect;

    [AdvancedInspector.Inspect("IsTargetingMode")]
    public Targeting.ETargetMode TargetingMode;

    /// <summary>
    /// Read only by ToString; GetTag returns "INVALID" for PreviousCardType whatever this holds.
    /// </summary>
    public enum EPreviousCard
    {
        Same,
        Different
    }

    [AdvancedInspector.Inspect("IsPreviousCardType")]
    public EPreviousCard PreviousCardType;



    public bool IsCardOfTheWeek()
    {
        return TargetType == EBuffType.CardOfTheWeek;
    }

    public bool IsLimitBreak()
    {
        return TargetType == EBuffType.LimitBreak;
    }

    public bool IsCardType()
    {
        return TargetType == EBuffType.CardType;
    }

    public bool IsAttackType()
    {
        return TargetType == EBuffType.AttackType;
    }

    public bool IsDefenseType()
    {
        return TargetType == EBuffType.DefenseType;
    }

    public bool IsElement()
    {
        return TargetType == EBuffType.Element;
    }

    public bool IsCardSpeed()
    {
        return TargetType == EBuffType.CardSpeed;
    }

    /// <summary>
    /// Both status-related types share the StatusEffect field, so it stays visible for either.
    /// </summary>
    public bool IsStatusEffect()
    {
        return TargetType == EBuffType.StatusEffect || TargetType == EBuffType.HasStatusEffectApplied;
    }

    public bool IsTargetingMode()
    {
        return TargetType == EBuffType.TargetingMode;
    }

    public bool IsPreviousCardType()
    {
        return TargetType == EBuffType.PreviousCardType;
    }

    private List<string> RestrictCardSpeeds()
    {
        return UserDefinedEnum.Restrict("CardSpeeds", CardSpeed, false);
    }

    /// <summary>
    /// Each case gives one tag; for example HasStatusEffectApplied with StatusEffect None yields
    /// "HAS_NONE", and DamageOverTime yields "DOT".
    /// </summary>
    public string GetTag()
    {
        switch (TargetType)
        {
            case EBuffType.CardType:
                return CardType.ToString().ToUpper();
            case EBuffType.AttackType:
                // An AttackType of None breaks out of the switch and falls through to the empty
                // string.
                if (AttackType != Card.ECardAttackType.None)
                {
                    return AttackType.ToString().ToUpper();
                }
                break;
            case EBuffType.DefenseType:
                {
                    // A DefenseType of None likewise ends with the empty string.
                    if (DefenseType != Card.ECardDefenseType.None)
                        return DefenseType.ToString().ToUpper();
                }
                break;
            case EBuffType.Element:
                return Element.ToString().ToUpper();
            case EBuffType.CardSpeed:
                // Returns the stored speed name upper-cased, without any lookup.
                return CardSpeed.ToUpper();
            case EBuffType.StatusEffect:
                return StatusEffect.ToString().ToUpper();
            case EBuffType.HasStatusEffectApplied:
                return "HAS_" + StatusEffect.ToString().ToUpper();
            case EBuffType.CardOfTheWeek:
                return "CARD_OTW";
            case EBuffType.LimitBreak:
                return "LIMIT_BREAK";
            case EBuffType.TargetingMode:
                return TargetingMode.ToString().ToUpper();
            case EBuffType.PreviousCardType:
                return "INVALID";
            case EBuffType.DamageOverTime:
                return "DOT";
        }

        // Reached for a None attack or defense type, and for any TargetType value not listed in
        // the switch.
        return string.Empty;
    }

    /// <summary>
    /// Labels keep the enum names in their declared case, for example "Element - " followed by the
    /// element; an unlisted TargetType gives an empty string.
    /// </summary>
    public override string ToString()
    {
        string value = string.Empty;

        switch (TargetType)
        {
            case EBuffType.CardType:
                value += "CardType - " + CardType;
                break;
            case EBuffType.AttackType:
                value += "AttackType - " + AttackType;
                break;
            case EBuffType.DefenseType:
                value += "DefenseType - " + DefenseType;
                break;
            case EBuffType.Element:
                value += "Element - " + Element;
                break;
            case EBuffType.CardSpeed:
                value += "Card Speed - " + CardSpeed;
                break;
            case EBuffType.StatusEffect:
                value += "Status Effect - " + StatusEffect;
                break;
            case EBuffType.HasStatusEffectApplied:
                value += "Has Status Effect Applied - " + StatusEffect;
                break;
            case EBuffType.CardOfTheWeek:
                value += "Card Of The Week";
                break;
            case EBuffType.LimitBreak:
                value += "Limit Break";
                break;
            case EBuffType.TargetingMode:
                value += "Targeting Mode - " + TargetingMode;
                break;
            case EBuffType.PreviousCardType:
                value += "Previous Card - " + PreviousCardType;
                break;
            case EBuffType.DamageOverTime:
                value += "Damage Over Time";
                break;
        }

        return value;
    }

}
