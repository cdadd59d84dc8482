/*
 * Card effect that reacts when its holder is attacked. OnAttacked (strike mode, filtered by
 * modifier tags) or OnBreached (centre-breach mode) clones the configured triggered effect,
 * parents the clone under the attacker, applies it to the attacker, and may spawn a particle
 * effect. The triggered effect is saved by ID in OnBeforeExportConfig and found again among the
 * card's effects in LoadConfig. AlreadyAttacked, created in Start and cleared each Update, stops a
 * strike response from firing twice for one attacker within a frame; breach responses do not
 * consult it.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/CombatantAttackResponse")]
public class CombatantAttackResponse : CardEffectBase
{
    /// <summary>
    /// Selects which of the two entry points responds; the other one returns at once.
    /// </summary>
    public enum EMode
    {
        OnStruck,
        OnCentreBreached
    }

    [JsonProperty("mode")]
    public EMode Mode;

    /// <summary>
    /// Fixed buff types whose tags UpdateModifiers always appends after any caller-supplied ones;
    /// it iterates this list without a null check.
    /// </summary>
    public List<BuffType> BuffTypes;

    /// <summary>
    /// Tag filter read by Match; an empty list accepts every attack.
    /// </summary>
    [ReadOnly, JsonProperty("modifierTypes")]
    public List<string> ModifierTypes;
    /// <summary>
    /// Id of TriggeredEffect as written on export, which LoadConfig uses to find the effect again.
    /// </summary>
    [JsonProperty]
    private string triggeredEffectID;
    public CardEffectBase TriggeredEffect;
    public GameObject ParticleEffectPrefab;
    public CardEffectBase LinkLifetimeToEffect;

    /// <summary>
    /// Attackers already answered by OnAttacked in the current frame; it is null until Start has
    /// run.
    /// </summary>
    HashSet<Combatant> AlreadyAttacked;

    public override void OnBeforeExportConfig()
    {
        // Stores the effect's Id, or an empty string when no effect is set.
        triggeredEffectID = TriggeredEffect != null ? TriggeredEffect.Id : string.Empty;
        base.OnBeforeExportConfig();
    }

    public override void LoadConfig(string s)
    {
        base.LoadConfig(s);

        //Link triggered effect - stored by ID same as all other references - once we have the card data
        Card c = GetComponentInParent<Card>();
        // Without a parent Card the reference is left untouched. Otherwise the first
        // CardEffectBase under the card whose Id matches is used, and a miss leaves
        // TriggeredEffect null and logs an error.
        if (c != null)
        {
            TriggeredEffect = c.GetComponentsInChildren<CardEffectBase>().ToList().Find(x => x.Id == triggeredEffectID);
            if (TriggeredEffect == null)
            {
                Debug.LogError("Cannot find card effect with ID " + triggeredEffectID);
            }
        }
    }

    private void Start()
    {
        AlreadyAttacked = new HashSet<Combatant>();
    }

    /// <summary>
    /// Returns true when no filter tags are set or when at least one attack modifier is among them.
    /// For example, filter ["A"] matches modifiers ["A", "B"] but not ["B"].
    /// </summary>
    public bool Match(List<string> modifiers)
    {
        return ModifierTypes.Count == 0 || modifiers.Intersect(ModifierTypes).Count() > 0;
    }

    /// <summary>
    /// Rebuilds ModifierTypes from the given buff types (null is allowed) followed by BuffTypes,
    /// skipping empty tags, and reports whether the result differs from the previous list.
    /// </summary>
    public bool UpdateModifiers(List<BuffType> buff_types)
    {
        List<string> prev_tags = new List<string>();
        prev_tags.AddRange(ModifierTypes);

        ModifierTypes.Clear();

        if (buff_types != null)
        {
            foreach (BuffType bt in buff_types)
            {
                string bt_tag = bt.GetTag();
                if (bt_tag != string.Empty)
                {
                    ModifierTypes.Add(bt_tag);
                }
            }
        }

        foreach (BuffType bt in BuffTypes)
        {
            string bt_tag = bt.GetTag();
            if (bt_tag != string.Empty)
            {
                ModifierTypes.Add(bt_tag);
            }
        }

        bool dirty = false;

        // SequenceEqual is order-sensitive, so the same tags in a new order still count as a
        // change.
        if (!ModifierTypes.SequenceEqual(prev_tags))
        {
            dirty = true;
        }

        return dirty;
    }

    /// <summary>
    /// Clearing every frame limits the once-per-attacker rule to a single frame; a later frame can
    /// respond to the same attacker again.
    /// </summary>
    public override void Update()
    {
        base.Update();

        //Only attack a given combatant attacker ONCE
        AlreadyAttacked.Clear();
    }

    /// <summary>
    /// Breach responses skip both the tag filter and the once-per-frame guard, and they call
    /// OnEffectAdded before the clone's OnApply, the reverse of OnAttacked.
    /// </summary>
    public void OnBreached(Combatant attacker, Combatant defender)
    {
        if (Mode != EMode.OnCentreBreached)
        {
            return;
        }

        if (attacker && TriggeredEffect)
        {
            Debug.Log("Respond to breach from " + attacker + " with " + TriggeredEffect);
            // The clone is activated explicitly, so it runs even if the source effect object is
            // inactive.
            GameObject response = Instantiate(TriggeredEffect.gameObject);
            response.transform.parent = attacker.transform;
            response.SetActive(true);
            attacker.OnEffectAdded(response);

            CardEffectBase ceb = response.GetComponent<CardEffectBase>();
            if (ceb)
            {
                ceb.OnApply(attacker.gameObject);
            }

            if (ParticleEffectPrefab)
            {
                // The defender's slot is required even when placement below uses the attacker's
                // attachments, so a defender without a slot gets no particles.
                if (defender && defender.Performer && defender.Performer.Slot)
                {
                    GameObject pe = Instantiate(ParticleEffectPrefab) as GameObject;
                    if (pe)
                    {
                        //Place it on the player
                        Transform centre = attacker.Performer.GetAttachment(AttachmentPoint.ArenaCentre);
                        if (centre)
                        {
                            //this puts it on the ground for custom stuff
                            Vector3 position = centre.position;
                            // The effect takes the arena centre's y and z but the attacker's hip
                            // x, which assumes the performer has a Hip attachment whenever it has
                            // an ArenaCentre one.
                            position.x = attacker.Performer.GetAttachment(AttachmentPoint.Hip).position.x;
                            pe.transform.position = position;
                            pe.transform.rotation = centre.rotation;
                        }
                        else
                        {
                            //this is the default old behaviour
                            pe.transform.position = defender.Performer.Slot.transform.position;
                            pe.transform.rotation = defender.Performer.Slot.transform.rotation;
                        }

                        //Destroy weapon effect when done
                        ParticleSystemAutoDestroy psad = pe.GetComponent<ParticleSystemAutoDestroy>();
                        // The auto-destroy component is added only when the prefab lacks one, so
                        // it is never doubled.
                        if (psad == null)
                        {
                            pe.AddComponent<ParticleSystemAutoDestroy>();
                        }
                    }
                }
            }
        }
    }
  
    /// <summary>
    /// Builds the trigger suffix. Breach mode gives _WHEN_MELEE_ATTACKED. Strike mode with exactly
    /// one tag, say "X", gives _WHEN_X_ATTACKED. Anything else, including several tags, gives
    /// _WHEN_ATTACKED.
    /// </summary>
    public string GetAttackTypeTag()
    {
        if (Mode == EMode.OnCentreBreached)
        {
            return "_WHEN_MELEE_ATTACKED";
        }
        else if (Mode == EMode.OnStruck && ModifierTypes.Count == 1)
        {
            return string.Format("_WHEN_{0}_ATTACKED", ModifierTypes[0]);
        }
        return "_WHEN_ATTACKED";
    }

    public void OnAttacked(Combatant attacker, Combatant defender, List<string> modifiers)
    {
        if (Mode != EMode.OnStruck)
        {
            return;
        }

        if (!Match(modifiers))
        {
            return;
        }

        if (attacker && TriggeredEffect)
        {
            // The attacker is recorded only after the mode, tag and null checks pass, so rejected
            // strikes do not use up the attacker's one response this frame.
            if (AlreadyAttacked.Contains(attacker))
            {
                Debug.Log("Already responded to strike from " + attacker + " - ignoring...");
                return;
            }
            AlreadyAttacked.Add(attacker);

            Debug.Log("Respond to strike from " + attacker + " with " + TriggeredEffect);
            GameObject response = Instantiate(TriggeredEffect.gameObject);
            response.transform.parent = attacker.transform;
            response.SetActive(true);

            // A triggered Charge effect is given a DestroyOnCharge component if it does not
            // already have one.
            Charge charge_effect = response.GetComponent<Charge>();
            if (charge_effect != null)
            {
                DestroyOnCharge doc = response.GetComponent<DestroyOnCharge>();
                if (doc == null)
                {
                    doc = response.AddComponent<DestroyOnCharge>();
                }
            }

            CardEffectBase ceb = response.GetComponent<CardEffectBase>();

            if (ceb)
            {
                ceb.OnApply(attacker.gameObject);
            }

            attacker.OnEffectAdded(response);

            if (ParticleEffectPrefab)
            {
                if (defender && defender.Performer && defender.Performer.Slot)
                {
                    GameObject pe = Instantiate(ParticleEffectPrefab) as GameObject;
                    if (pe)
                    {
                        // Strike particles always sit at the defender's slot; arena-centre
                        // placement is used only for breach responses.
                        pe.transform.position = defender.Performer.Slot.transform.position;
                        pe.transform.rotation = defender.Performer.Slot.transform.rotation;

                        //Destroy weapon effect when done
                        ParticleSystemAutoDestroy psad = pe.GetComponent<ParticleSystemAutoDestroy>();
                        if (psad == null)
                        {
                            pe.AddComponent<ParticleSystemAutoDestroy>();
                        }


                    }
                }
            }
        }
    }
}
