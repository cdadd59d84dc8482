/*
 * Describes one passive buff or debuff aimed at a single card category, chosen by PassiveBuffType
 * as card type, attack type or element. Its percent grows with level through LevelUpData, and its
 * category value is exposed as uppercase modifier names.
 */
using UnityEngine;
using AdvancedInspector;
using System.Collections.Generic;

[System.Serializable]
public class PassiveBuffInfo
{
    public LevelUpData levelUpData;
    public float BasePercent;
    public EPassiveBuffType PassiveBuffType;
    public bool IsBuff = true;
    /// <summary>
    /// Inspect names a predicate, so the inspector shows only the field that matches
    /// PassiveBuffType.
    /// </summary>
    [Inspect("IsCardType")]
    public Card.ECardType CardType;
    [Inspect("IsAttackType")]
    public Card.ECardAttackType AttackType;
    [Inspect("IsElement")]
    public Card.ECardElement Element;

    public enum EPassiveBuffType { CardType, AttackType, Element };

    /// <summary>
    /// A new instance always starts as an Element buff, since IsBuff keeps its true default.
    /// </summary>
    public PassiveBuffInfo(Card.ECardElement element)
    {
        levelUpData = new LevelUpData("PassiveBuff");
        Element = element;
        PassiveBuffType = EPassiveBuffType.Element;
    }

    bool IsCardType() { return PassiveBuffType == EPassiveBuffType.CardType; }
    bool IsAttackType() { return PassiveBuffType == EPassiveBuffType.AttackType; }
    bool IsElement() { return PassiveBuffType == EPassiveBuffType.Element; }


    public float GetPercent(int level)
    {
        return levelUpData.ComputeLevelValue(level, BasePercent);
    }

    public List<string> GetModifiers()
    {
        List<string> list = new List<string>();

        switch (PassiveBuffType)
        {
            // Each defined enum value adds exactly one uppercase name; an undefined value leaves
            // the list empty.
            case EPassiveBuffType.CardType: list.Add(CardType.ToString().ToUpper()); break;
            case EPassiveBuffType.AttackType: list.Add(AttackType.ToString().ToUpper()); break;
            case EPassiveBuffType.Element: list.Add(Element.ToString().ToUpper()); break;
        }
        return list;
    }

    public override string ToString()
    {
        // An element debuff reads "DeBuff: Element - " followed by the element name.
        string s = IsBuff ? "Buff: " : "DeBuff: ";
        switch (PassiveBuffType)
        {
            case EPassiveBuffType.CardType: s += "CardType - " + CardType; break;
            case EPassiveBuffType.AttackType: s += "AttackType - " + AttackType; break;
            case EPassiveBuffType.Element: s += "Element - " + Element; break;
        }
        return s;
    }
}
