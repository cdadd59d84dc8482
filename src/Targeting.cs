/*
 * Chooses which GameObjects a card effect acts on. Targeting holds the mode, faction, tag filter
 * and limit, and builds raw candidate lists from the Game's allies, enemies, neighbours or the
 * caster's current target. It also answers validity checks and taunt-filtered potential-target
 * queries. CombatantTargeting turns candidates into a cached list by applying the tag filter and
 * MaxTargets, or by reusing a synced component's list for random picks. Caster must be set before
 * targets are built.
 */
using UnityEngine;
using AdvancedInspector;
using UnityEngine.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

[DisallowMultipleComponent]
public abstract class Targeting : ConfigResource
{
    public enum ETargetFaction
    {
        Ally,
        Enemy,
    }

    public enum ETargetMode : int
    {
        Self,
        Single,
        Multi,
        Splash,
        Random,
    }

    [JsonProperty("targetMode")]
    public ETargetMode TargetMode;

    /// <summary>
    /// Shown in the inspector only while IsRandom holds; a synced random targeting reuses that
    /// component's targets instead of rolling its own.
    /// </summary>
    [Inspect("IsRandom")]
    public CombatantTargeting SyncWith;

    [FormerlySerializedAs("TargetType"),Inspect("NotSelfTargetMode")]
    [JsonProperty("targetFaction")]
    public ETargetFaction TargetFaction;

    [Inspect("ShowExcludeSelf")]
    [JsonProperty("excludeSelf")]
    public bool ExcludeSelf;

    [HideInInspector]
    public Combatant Caster = null;

    [JsonProperty("tags")]
    public List<string> Tags;

    /// <summary>
    /// Positive values cap the target count; 0 or below means no cap. Hidden in the inspector when
    /// synchronised.
    /// </summary>
    [Inspect("NotSynchronised")]
    [JsonProperty("maxTargets")]
    public int MaxTargets = 0;

    /// <summary>
    /// Stays null until GetTargets fills it, and becomes null again after ClearCachedTargets.
    /// </summary>
    protected List<GameObject> CachedTargetList = null;

    public abstract List<GameObject> GetTargets();

    protected Targeting()
    {

    }

    /// <summary>
    /// A single enemy pick also counts as random while the caster has an active Bamboozle effect.
    /// </summary>
    public bool IsRandom()
    {
        if(TargetMode == ETargetMode.Random)
        {
            return true;
        }
        else if (TargetMode == ETargetMode.Single && TargetFaction == ETargetFaction.Enemy && Caster != null)
        {
            List<Bamboozle> BamboozleEffects = Caster.GetActiveEffectsOfType<Bamboozle>(false);
            if(BamboozleEffects.Count > 0)
            {
                return true;
            }

            return false;
        }
        return false;
    }

    private bool NotSynchronised()
    {
        return !IsRandom() || SyncWith == null;
    }

    public List<GameObject> GetCachedTargets()
    {
        return CachedTargetList;
    }

    protected override void Reset()
    {
        base.Reset();
        Tags = new List<string>();
    }

    /// <summary>
    /// Compares only mode, faction, limit and concrete class; tags and ExcludeSelf play no part.
    /// </summary>
    public bool IsSameType(Targeting rhs)
    {
        return TargetMode == rhs.TargetMode &&
            TargetFaction == rhs.TargetFaction &&
            MaxTargets == rhs.MaxTargets &&
                GetType() == rhs.GetType();
    }

    public virtual void OnValidate()
    {

    }

    protected override void Awake()
    {
        base.Awake();

        if(Tags == null)
        {
            Tags = new List<string>();
        }
    }

    public bool NotSelfTargetMode()
    {
        return TargetMode != ETargetMode.Self;
    }

    public bool ShowExcludeSelf()
    {
        return TargetFaction == ETargetFaction.Ally && TargetMode == ETargetMode.Random;
    }

    /// <summary>
    /// An empty tag list accepts every object; otherwise the object needs a Tags component sharing
    /// at least one name.
    /// </summary>
    protected bool CategoryMatch(GameObject g)
    {
        if (Tags.Count == 0)
        {
            return true;
        }

        Tags tags = g.GetComponent<Tags>();

        if (tags != null && Tags.Intersect(tags.Names).Count() > 0)
        {
             return true;
        }

        return false;
    }

    /// <summary>
    /// Unless DestroyOnCharge, DestroyOnGODestroyed or Shield is on this object, or its effect is
    /// marked permanent, the effect is finished and the object destroyed.
    /// </summary>
    private void LateUpdate()
    {
        if(GetComponent<DestroyOnCharge>() == null && GetComponent<DestroyOnGODestroyed>() == null && GetComponent<Shield>() == null)
        {
            if (GetComponent<CardEffectBase>() == null || !GetComponent<CardEffectBase>().permanent)
            {
                CardEffectBase card_effect = GetComponent<CardEffectBase>();
                if (card_effect)
                {
                    card_effect.OnFinished();
                }
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Self mode accepts only the caster. Same-faction combatants are valid only for Ally
    /// targeting, and other-faction ones only for Enemy targeting when the Game allows it.
    /// </summary>
    public bool IsValidTarget(Combatant caster, Combatant c)
    {
        if (TargetMode == ETargetMode.Self)
        {
            return c == caster;
        }

        if (caster.Faction == c.Faction)
        {
            if (TargetFaction == ETargetFaction.Ally)
            {
                return true;
            }
        }
        else if (TargetFaction == ETargetFaction.Enemy)
        {
                return Game.Instance.CanEnemyBeTargeted(caster, c);
        }

        return false;
    }

    /// <summary>
    /// Self mode returns the caster alone, or an empty list when there is no caster. Otherwise the
    /// whole allied or enemy side is returned, except that if any of them has an active Taunt and
    /// is alive, only those taunting combatants are returned.
    /// </summary>
    public List<Combatant> GetPotentialCombatantTargets(Combatant caster)
    {
        if (TargetMode == ETargetMode.Self)
        {
            if(caster)
            { 
                return new List<Combatant>() { caster };
            }
        } else
        {
            List<Combatant> combatants = new List<Combatant>();

            if (TargetFaction == ETargetFaction.Ally)
            {
                combatants.AddRange(Game.Instance.GetAllies(caster.Faction));
            }
            else
            {
                combatants.AddRange(Game.Instance.GetEnemies(caster.Faction));
            }

            List<Combatant> combatantsWithTaunt = new List<Combatant>();

            foreach (Combatant entry in combatants)
            {
                List<Taunt> taunt = entry.GetActiveEffectsOfType<Taunt>(false);

                if (taunt.Count > 0)
                {
                    HealthComponent health_component = entry.GetComponent<HealthComponent>();
                    if (health_component != null && health_component.IsAlive())
                    {
                        combatantsWithTaunt.Add(entry);
                    }
                }
            }

            if(combatantsWithTaunt.Count > 0)
            {
                return combatantsWithTaunt;
            }

            return combatants;
        }

        return new List<Combatant>();
    }

    /// <summary>
    /// Builds the raw candidates only; the tag filter and MaxTargets are applied later in
    /// GetTargets.
    /// </summary>
    public List<GameObject> GetCombatantTargets()
    {
        List<GameObject> candidates = new List<GameObject>();

        if (TargetMode == ETargetMode.Self)
        {
            candidates.Add(Caster.gameObject);
        }
        else if (TargetFaction == ETargetFaction.Ally)
        {
            // Ally Multi takes every ally; Splash takes the neighbours of the caster's current
            // target, whatever their faction.
            if (TargetMode == ETargetMode.Multi)
            {
                candidates = Game.Instance.GetAllies(Caster.Faction).Select(c => c.gameObject).ToList();
            }
            else if (TargetMode == ETargetMode.Splash)
            {
                if (Caster.TargetCombatant)
                {
                    List<Combatant> neighbours = Game.Instance.GetNeighbours(Caster.TargetCombatant);

                    foreach (Combatant combatant in neighbours)
                    {
                        candidates.Add(combatant.gameObject);
                    }
                }

            } else if (IsRandom())
            {
                // Picks one ally uniformly at random. The caster is removed first when ExcludeSelf
                // is set, so it cannot be the single pick.
                List<GameObject> possible_candidates = Game.Instance.GetAllies(Caster.Faction).Select(c => c.gameObject).ToList();

                if (ExcludeSelf == true)
                {
                    possible_candidates.RemoveAll(x => x == Caster.gameObject);
                }

                if (possible_candidates.Count > 0)
                {
                    candidates = new List<GameObject>() { possible_candidates[UnityEngine.Random.Range(0, possible_candidates.Count)] };
                }
            }
            else if (Caster.TargetCombatant != null && Caster.TargetCombatant.Faction == Caster.Faction)
            {
                // Falls back to the caster itself when the current target is missing or not an
                // ally.
                candidates.Add(Caster.TargetCombatant.gameObject);
            } else
            {
                candidates.Add(Caster.gameObject);
            }

            // Applies to every ally branch, so the caster fallback above ends up empty when
            // ExcludeSelf is set.
            if (ExcludeSelf == true)
            {
                candidates.RemoveAll(x => x == Caster.gameObject);
            }
        } else if (TargetMode == ETargetMode.Multi)
        {
            // Enemy Multi takes all enemies.
            candidates = Game.Instance.GetEnemies(Caster.Faction).Select(c => c.gameObject).ToList();
        } else if (TargetMode == ETargetMode.Splash)
        {

            List<Combatant> neighbours = Game.Instance.GetNeighbours(Caster.TargetCombatant);

            foreach (Combatant combatant in neighbours)
            {
                candidates.Add(combatant.gameObject);
            }

        } else if (IsRandom())
        {
            // Also reached by a Single enemy pick under Bamboozle, since IsRandom covers that
            // case.
            List<GameObject> possible_candidates = Game.Instance.GetEnemies(Caster.Faction).Select(c => c.gameObject).ToList();

            if (possible_candidates.Count > 0)
            {
                candidates = new List<GameObject>() { possible_candidates[UnityEngine.Random.Range(0, possible_candidates.Count)] };
            }
        } else if (Caster.TargetCombatant != null && Game.Instance.CanEnemyBeTargeted(Caster, Caster.TargetCombatant))
        {
            // Keeps the current target if the Game lets it be targeted; otherwise picks a random
            // targetable enemy. The list is empty when none exists.
            candidates.Add(Caster.TargetCombatant.gameObject);
        } else
        {
            Combatant enemy = Game.Instance.GetRandomEnemyWhoCanBeTargeted(Caster);
            if(enemy != null)
            {
                candidates.Add(enemy.gameObject);
            }
        }

        return candidates;
    }

    /// <summary>
    /// Makes the next GetTargets call rebuild the list.
    /// </summary>
    public void ClearCachedTargets()
    {
        CachedTargetList = null;
    }
}

public class CombatantTargeting: Targeting
{
    public CombatantTargeting()
    {

    }

    /// <summary>
    /// Editor check that expects Multi targeting to have MaxTargets -1; the log names the parent
    /// object when there is one.
    /// </summary>
    public override void OnValidate()
    {
        base.OnValidate();

        if(TargetMode == ETargetMode.Multi && MaxTargets != -1)
        {
            string n = name;
            if(transform.parent)
            {
                n = transform.parent.name;
            }
            Debug.LogError("CombatantTargeting Mode is Multi but MaxTargets isnt -1 : " + n, gameObject);
        }
    }

    /// <summary>
    /// Returns the cached list when present. A synced random targeting adopts the other component's
    /// list, so both act on the same targets.
    /// </summary>
    public override List<GameObject> GetTargets()
    {
        if (CachedTargetList != null)
        {
            return CachedTargetList;
        }

        List<GameObject> candidates = GetCombatantTargets();

        CachedTargetList = new List<GameObject>();

        if (IsRandom() && SyncWith != null)
        {
            CachedTargetList = SyncWith.GetTargets();
        }
        else
        {
            foreach (GameObject candidate in candidates)
            {
                bool matched = CategoryMatch(candidate);

                if (matched)
                {
                    CachedTargetList.Add(candidate);
                }
            }

            // Removes random entries until the limit is met; for example, 5 matches with
            // MaxTargets 2 lose 3 randomly chosen entries.
            if (MaxTargets > 0)
            {
                while (CachedTargetList.Count > MaxTargets && CachedTargetList.Count > 0)
                {
                    CachedTargetList.RemoveAt(UnityEngine.Random.Range(0, CachedTargetList.Count));
                }
            }
        }

        return CachedTargetList;
    }
}
