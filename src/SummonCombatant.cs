/*
 * Summons a copy of the configured Combatant into a free slot of the caster's faction, in two
 * steps. OnCardUsed reserves the slot when the card is played, and OnApply later spawns the
 * combatant there. ReservedSlot carries the reservation between the two calls, so OnApply does
 * nothing if no slot was found.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Summon Combatant")]
public class SummonCombatant : CardEffectBase
{
    [JsonProperty("combatant")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Combatant Combatant;

    public GameObject Effect;
    private CombatantSlot ReservedSlot;
    
    #region CardEffectBase

    public override float GetAIScore()
    {
        // The AI scores this effect 1 when the owner's faction has a free slot and 0 otherwise,
        // including when there is no owner.
        if (Owner && Game.Instance.GetFreeSlot(Owner.Faction) != null)
        {
            return 1f;
        }
        else
        {
            return 0f;
        }

    }

    public override void OnCardUsed()
    {
        ReservedSlot = Game.Instance.GetFreeSlot(Owner.Faction);
        if(ReservedSlot)
        {
            // Records the caster on the slot, marking it as reserved for this summon.
            ReservedSlot.CombatantCastingInto = Owner;
        }
        else
        {
            string err = string.Empty;
            if(Card)
            {
                err += Card.name;
            }
            if(Owner)
            {
                err += " " + Owner.name;
            }
            Debug.LogError("Unable to reserve slot to summon into : " + err);
        }
    }

    public override void OnApply(GameObject target)
    {
        if(ReservedSlot)
        {
            // The summon's level and reward level come from the owner's NPCLevel, so an owner
            // without one summons nothing.
            NPCLevel npcLevel = Owner.GetComponent<NPCLevel>();
            if (npcLevel)
            {
                Combatant combatant = Game.Instance.CreateEnemyCombatant(Combatant.gameObject,
                                                                         npcLevel.Level,
                                                                         npcLevel.RewardLevel,
                                                                         null,
																		 ReservedSlot);
                if (combatant.Performer && Game.Instance.SummonEffect)
                {
                    GameObject effect = GameObject.Instantiate(Game.Instance.SummonEffect) as GameObject;
                    effect.transform.SetParent(combatant.Performer.transform, false);
                }
                if (combatant)
                {
                    // The new combatant is registered before turn order is recalculated, so the
                    // recalculation includes it.
                    Game.Instance.GameManager.RegisterCombatant(combatant);
                    Game.Instance.GameManager.CalculateTurnOrder();
                }
            }
        }

    }

    /// <summary>
    /// Does not call the base, so finishing this effect runs no base finish logic.
    /// </summary>
    public override void OnFinished()
    {
    }
    #endregion //CardEffectBase
}
