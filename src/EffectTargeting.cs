/*
 * Selects effect objects instead of combatants. It takes the combatants chosen by the inherited
 * targeting, gathers every Targeting component found with GetComponentsInChildren on each, and
 * keeps those that pass an effect-type filter and then a tag filter. An effect counts as a
 * combatant effect when its transform's parent has a Combatant, and as a card effect when that
 * parent has a Card.
 */
using System;
using AdvancedInspector;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using UnityEngine;

[AdvancedInspector(InspectDefaultItems = true)]    // Inspect all fields and properties by default
public class EffectTargeting : Targeting
{
    public enum EEffectType
    {
        CombatantEffect,
        CardEffect,
        All
    }

    [JsonProperty("effectType")]
    public EEffectType EffectType;

    #region public_functions
    protected override void Reset()
    {
        base.Reset();

        // All disables the parent-type filter, so a freshly reset component matches combatant and
        // card effects alike.
        EffectType = EEffectType.All;
    }

    public override List<GameObject> GetTargets()
    {
        List<GameObject> effects = new List<GameObject>();

        List<GameObject> combatants = GetCombatantTargets();
        foreach (GameObject go in combatants)
        {
            Targeting[] targeting = go.GetComponentsInChildren<Targeting>();
            foreach (Targeting effect in targeting)
            {
                // check for status effect type
                if (EEffectType.CombatantEffect == EffectType && effect.transform.parent.GetComponent<Combatant>() == null)
                {
                    continue;
                }

                if (EEffectType.CardEffect == EffectType && effect.transform.parent.GetComponent<Card>() == null)
                {
                    continue;
                }

                // check for tag
                if (0 == Tags.Count)
                {
                    // An empty Tags list means no tag filter, so every effect that passes the type
                    // check is kept.
                    effects.Add(effect.gameObject);
                }
                else
                {
                    Tags effect_tag = effect.GetComponent<Tags>();
                    // With tags set, an effect is kept when its own Tags component shares at least
                    // one name; an effect without a Tags component is skipped.
                    if (null != effect_tag && Tags.Intersect(effect_tag.Names).Count() > 0)
                    {
                        effects.Add(effect.gameObject);
                    }
                }
            }
        }
        return effects;
    }
    #endregion //public_functions

}
