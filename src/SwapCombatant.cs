/*
 * Turns a target combatant in place into the configured Combatant template. The Combatant object
 * stays, while its performer visuals, cards, AI component, health scale and monster data are
 * replaced. OnApply works in a set order: it spawns the new performer, purges effects and cards,
 * copies the template's cards and stats, places the new performer where the old one was, plays the
 * transform and destroys the old performer's parent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

/// <summary>
/// swaps the target combatant with a new combatant
/// </summary>
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Swap Combatant")]
public class SwapCombatant : CardEffectBase
{
    public Animator TweenPrefab;

    [JsonProperty("combatant")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Combatant Combatant;
    public GameObject Effect;

    #region CardEffectBase

    public override void OnApply(GameObject target)
    {
        Combatant combatant = target.GetComponent<Combatant>();
        if (combatant)
        {
            // The optional Effect spawns at the old performer's world position before that
            // performer is replaced.
            if (Effect && combatant.Performer)
            {
                GameObject effect = GameObject.Instantiate(Effect) as GameObject;
                effect.transform.position = combatant.Performer.transform.position;
            }

            Performer old = combatant.Performer;
            // The new Performer is looked up among the spawned object's children; the spawned root
            // is what gets reparented below.
            GameObject performer_obj = GameObject.Instantiate(Combatant.performerParent.GetReference()) as GameObject;
            combatant.Performer = performer_obj.GetComponentInChildren<Performer>();
            combatant.Performer.Combatant = combatant;

            // purge effects
            List<CardEffectBase> effects = combatant.GetActiveEffectsOfType<CardEffectBase>(false);
            // Every returned active effect is terminated so none carry over to the new form.
            foreach (CardEffectBase effect in effects)
            {
                effect.Terminate(EStatusEffectDestroyMode.Terminate, string.Empty);
            }

            // purge all cards
            Card[] cards = combatant.GetComponentsInChildren<Card>(true);
            foreach (Card card in cards)
            {
                GameObject.Destroy(card.gameObject);
            }
            // The card search includes inactive children. CardInPlay is cleared because its object
            // is being destroyed.
            combatant.CardInPlay = null;

            // replace new cards
            combatant.CardPrefabs = Combatant.CardPrefabs;
            combatant.LimitBreakCardPrefab = Combatant.LimitBreakCardPrefab;
            // ResetCards runs after the template's prefab lists are copied, so the new cards come
            // from the template.
            combatant.ResetCards(false);

            // swap Mentality (BossAI)

            CombatantAI ai = combatant.GetComponent<CombatantAI>();
            if (ai)
            {
                // A fresh AI component replaces the old one, and a combatant without AI stays
                // without one.
                GameObject.Destroy(ai);
                combatant.gameObject.AddComponent<CombatantAI>();
            }

            // swap Top HP
            HealthComponent hp         = combatant.GetComponent<HealthComponent>();
            HealthData      hp_data    = Combatant.GetComponent<HealthData>();
            NPCLevel        npc_level  = combatant.GetComponent<NPCLevel>();
            if (hp && hp_data && npc_level)
            {
                // The health fraction is kept: 30 of 60 with a new maximum of 200 becomes 100.
                float hp_factor = (float)hp.CurrentHealth / (float)hp.MaxHealth;
                hp.MaxHealth = hp_data.GetHealth(npc_level.Level);
                hp.SetHealth((int)(hp.MaxHealth * hp_factor), true);
            }

            // swap Bossness (MonsterInfo)
            MonsterInfo monster_info = combatant.GetComponent<MonsterInfo>();
            MonsterInfo new_monster_info = Combatant.GetComponent<MonsterInfo>();
            if (monster_info && new_monster_info)
            {
                // Only these four fields are copied; the rest of the monster data stays as it was.
                monster_info.Data.Family = new_monster_info.Data.Family;
                monster_info.Data.Type = new_monster_info.Data.Type;
                monster_info.Data.Size = new_monster_info.Data.Size;
                monster_info.Data.Boss = new_monster_info.Data.Boss;
            }

            // attach to parent - must come before TransformUsing which will use local co-ords
            performer_obj.transform.SetParent(old.transform.parent.parent, false);
            // Copies the old performer's position relative to its own parent onto the new object,
            // which sits under that parent's parent.
            performer_obj.transform.localPosition = old.transform.localPosition; // at same position

            // play transform
            combatant.Performer.TransformUsing(TweenPrefab, old);

            // deactivate ParticleSystems on old performer
            old.DoShutdownParticles("ChargeParticles");

            // purge the old performer
            GameObject.Destroy(old.transform.parent.gameObject);
        }
    }

    /// <summary>
    /// Does not call the base, so finishing runs no base finish logic.
    /// </summary>
    public override void OnFinished()
    {
    }
    #endregion //CardEffectBase
}
