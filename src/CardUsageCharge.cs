/*
 * Charges a card one step each time a card is used whose modifier tags all fall within this
 * charge's card types, or on every card use when no type tags are set. UpdateModifiers rebuilds
 * the serialized tag list from cardTypes and reports whether it changed. The charging itself goes
 * through Charge.AddCharge.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UnityEngine;

public class CardUsageCharge : Charge
{
    public List<BuffType> cardTypes;

    [AdvancedInspector.ReadOnlyAttribute]
    [JsonProperty("cardTypes")]
    public List<string> cardTypeTags;
    public CardUsageCharge()
    {
    }

    public override string GetDurationTag()
    {
        return string.Empty;
    }

    /// <summary>
    /// Rebuilds cardTypeTags from cardTypes, dropping types whose tag is empty, and returns true
    /// only if the new list differs from the old one in content or order.
    /// </summary>
    public bool UpdateModifiers()
    {
        List<string> oldList = new List<string>();
        oldList.AddRange(cardTypeTags);

        cardTypeTags.Clear();

        foreach (BuffType buffType in cardTypes)
        {
            string tag = buffType.GetTag();

            if(tag != string.Empty)
            {
                cardTypeTags.Add(tag);
            }
        }

        bool changed = false;
        if(!cardTypeTags.SequenceEqual(oldList))
        {
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// With tags {A,B}, modifiers {A} charge (1 == 1) but {A,C} do not (1 != 2). An empty modifier
    /// list also charges, since 0 == 0.
    /// </summary>
    public void OnCardUsed(List<string> modifiers)
    {
        if(cardTypeTags.Count == 0)
        {
            AddCharge(1.0f);
        }
        else if(cardTypeTags.Intersect(modifiers).Count() == modifiers.Count)
        {
            AddCharge(1.0f);
        }
    }
}
