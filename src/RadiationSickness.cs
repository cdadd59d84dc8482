/*
 * Radiation effect that, on apply, creates attack-down and defence-down helper effects beside
 * itself and keeps their strength in step with its own value. Each helper lives on a new
 * GameObject under this effect's parent. It is tied by DestroyOnGODestroyed to this effect's
 * GameObject and registered with the target's EffectTarget. ComputeLevelValues copies Value into
 * the accuracy modifier and into both helpers' percentages, then recomputes their factors.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;

public class RadiationSickness : CardEffectLevelUpBase
{
    public int Level { get; set; }

    public AccuracyModifier accuracyModifier { get; set; }
    public CombatantAttackDown attackDown { get; set; }
    public DefenseDown defenceDown { get; set; }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);

        EffectTarget effectTarget = target.GetComponent<EffectTarget>();
        if (effectTarget)
        {
            effectTarget.OnEffectAdded(gameObject);

            // The null checks stop a repeated apply from creating a second pair of helpers.
            // Helpers are created only when the target has an EffectTarget.
            if (attackDown == null)
            {
                GameObject obj = new GameObject();
                obj.transform.SetParent(transform.parent);
                obj.name = "Radiation: AttackDown";

                DestroyOnGODestroyed destroy = obj.AddComponent<DestroyOnGODestroyed>();
                destroy.Target = gameObject;

                attackDown = (CombatantAttackDown)obj.AddComponent(typeof(CombatantAttackDown));
                attackDown.levelUpData = new LevelUpData();
                attackDown.OnCreated(Owner, Sequencer, null);
                attackDown.BuffTypes = new List<BuffType>();
                attackDown.ModifierTypes = new List<string>();
                attackDown.OnApply(target);

                effectTarget.OnEffectAdded(attackDown.gameObject);
            }

            if (defenceDown == null)
            {
                GameObject obj = new GameObject();
                obj.transform.SetParent(transform.parent);
                obj.name = "Radiation: DefenceDown";

                DestroyOnGODestroyed destroy = obj.AddComponent<DestroyOnGODestroyed>();
                destroy.Target = gameObject;

                defenceDown = (DefenseDown)obj.AddComponent(typeof(DefenseDown));
                defenceDown.levelUpData = new LevelUpData();
                defenceDown.OnCreated(Owner, Sequencer, null);
                defenceDown.BuffTypes = new List<BuffType>();
                // Unlike the attack helper's empty tag list, the defence helper's list holds the
                // upper-cased Radiation status name.
                defenceDown.ModifierTypes = new List<string>() { Card.ECardEffect.Radiation.ToString().ToUpper() };
                defenceDown.OnApply(target);

                effectTarget.OnEffectAdded(defenceDown.gameObject);
            }
        }

        // Runs with evoLevel and level 0 on every apply, even when no helpers were made, so Level
        // becomes 0 and the helpers get the Value the base computes for those arguments.
        ComputeLevelValues(0, 0);
    }
    public override void ComputeLevelValues(int evoLevel, int level)
    {
        Level = level;
        base.ComputeLevelValues(evoLevel, level);
        // Each dependent is updated only if present. Factors are recomputed after PercentageValue
        // changes so they use the new percentage.
        if (accuracyModifier)
        {
            accuracyModifier.Value = Value;
        }

        if (attackDown)
        {
            attackDown.PercentageValue = Value;
            attackDown.ComputeFactor();
        }

        if (defenceDown)
        {
            defenceDown.PercentageValue = Value;
            defenceDown.ComputeFactor();
        }
    }


}
