/*
 * Two-step resurrection with TargetCombatant as the shared state. OnApply records the target
 * combatant and clears its non-permanent effects, pending action and card in play. DoResurrection
 * later restores health, registers the combatant again with the game managers and the animation
 * state, then ends and removes this effect. DoResurrection only touches a combatant if OnApply
 * found one first.
 */
using UnityEngine;
using System.Linq;

public class Resurrect : CardEffectLevelUpBase
{
    private Combatant TargetCombatant;

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);

        TargetCombatant = target.GetComponent<Combatant>();

        if (TargetCombatant)
        {
            //Remove any non-permanent active effects.
            var active_cards = TargetCombatant.GetActiveEffectsOfType<CardEffectBase>(false);
            foreach (var item in active_cards)
            {
                // Permanent effects and effects tied to an ability are kept.
                if (!item.permanent && item.Ability == null)
                {
                    item.Terminate(EStatusEffectDestroyMode.Terminate);
                }
            }

            //Remove any pending actions the target has
            if (TargetCombatant.Performer)
            {
                TargetCombatant.Performer.TerminateAction(0.5f);
            }

            //Remove whatever card is being played currently
            if (TargetCombatant.CardInPlay)
            {
                // The reference is cleared so the combatant no longer points at the destroyed
                // card.
                Destroy(TargetCombatant.CardInPlay);
                TargetCombatant.CardInPlay = null;
            }
        }
    }

    public void DoResurrection()
    {
        if (TargetCombatant)
        {
            //Give health back
            HealthComponent healthComponent = TargetCombatant.GetComponent<HealthComponent>();
            if (healthComponent)
            {
                // Value is added as raw health, and the Resurrecting flag is cleared after it.
                healthComponent.RawModifyHealth(Value);
                healthComponent.Resurrecting = false;
            }

            //Register archetype into brag manager
            Singleton<BragManager>.Instance.OnArchetypeResurrected(TargetCombatant);

            //Register into game manager
            Game.Instance.GameManager.RegisterCombatant(TargetCombatant);
            // Sorting follows registration so the lists include the returned combatant.
            Game.Instance.GameManager.SortLists();

            //Make character alive again for animstate
            if (TargetCombatant.Performer)
            {
                TargetCombatant.Performer.SetFloat("AllyAlive", 1.0f);
                TargetCombatant.Performer.Alive = true;
                TargetCombatant.Performer.SetTriggerDeath(false);

                foreach (Transform child in TargetCombatant.Performer.transform)
                {
                    // Any direct child of the performer whose name contains coffin, in any case,
                    // gets the Life trigger; deeper descendants are not searched.
                    if (child.name.ToLower().Contains("coffin"))
                    {
                        Animator anim = child.gameObject.GetComponent<Animator>();
                        if (anim)
                        {
                            anim.SetTrigger("Life");
                        }
                    }
                }
            }
        }

        // The effect terminates and removes itself even when no target was recorded.
        Terminate(EStatusEffectDestroyMode.Terminate);
        Destroy(this);
    }
}
