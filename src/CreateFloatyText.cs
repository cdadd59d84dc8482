/*
 * Card effect that shows a localised generic floating text when applied, either over the target or
 * over the effect's owner. The target is resolved first as a combatant, then as a card's owner,
 * then as a combatant among its parents; if none is found, nothing is shown. The effect adds no
 * description text and does nothing when it finishes.
 */
using AdvancedInspector;
using static Game;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Targeting))]
[AddComponentMenu("Card/Effects/Create Floaty Text")]
public class CreateFloatyText : CardEffectBase
{
    /// <summary>
    /// When false, the text goes over Owner instead, and nothing appears if Owner is unset.
    /// </summary>
    [JsonProperty("onTarget")]
    public bool OnTarget;

    [JsonProperty("text")]
    public string Text;
    public Color TextColor = Color.white;

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);

        if (OnTarget)
        {
            Combatant combatant = target.GetComponent<Combatant>();
            if (combatant)
            {
                CombatantLog.CreateFloater(FloatyTextType.Generic, combatant, Text.Localise());
            }
            else
            {
                Card card = target.GetComponent<Card>();
                if (card)
                {
                    CombatantLog.CreateFloater(FloatyTextType.Generic, card.Owner, Text.Localise());
                }
                else
                {
                    combatant = target.GetComponentInParent<Combatant>();
                    if (combatant)
                    {
                        CombatantLog.CreateFloater(FloatyTextType.Generic, combatant, Text.Localise());
                    }
                }
            }
        }
        else
        {
            if (Owner)
            {
                CombatantLog.CreateFloater(FloatyTextType.Generic, Owner, Text.Localise());
            }
        }
    }

    public override string GetEffectDescription(Targeting targeting, bool active)
    {
        //This effect shouldn't have a description, because it's not strictly a part of the Card
        return string.Empty;
    }

    /// <summary>
    /// Left empty, and without a base call, so no base finish behaviour runs for this effect.
    /// </summary>
    public override void OnFinished()
    {
       
    }
}
