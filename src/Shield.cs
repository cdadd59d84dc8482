/*
 * Gives a combatant a pool of shield points that soaks up damage. ComputeLevelValues fills Health
 * or PercentOfMaxHP according to Mode, and OnApply then fixes the pool, scaled by the BuffFactor
 * and BuffAbsolute copied in OnCreated and raised by a crit bonus when the card has perked the
 * shield. Absorb takes damage as a negative number and adds it to the pool. While the pool stays
 * positive it zeroes the damage; otherwise it passes the overflow back, raises break events and
 * destroys the shield. OnApply also raises reactable events, rolls for unbreakability and reports
 * to the quest manager.
 */
using UnityEngine;
using static Game;
using AdvancedInspector;
using System.Collections.Generic;
using Newtonsoft.Json;
using System;
using UnityEngine.Serialization;
using Onboarding;

/// <summary>
/// base class of shield
/// </summary>
[RequireComponent(typeof(CombatantTargeting))]
public class Shield : CardEffectBase, ICardLevelUp, IPerkable
{
    /// <summary>
    /// Chooses whether the pool is the flat Health value or a percentage of the target's MaxHealth,
    /// read at application time.
    /// </summary>
    public EMode Mode;

    [HideInInspector]
    public int Health = 0;

    [HideInInspector]
    public int PercentOfMaxHP = 0;

    [FormerlySerializedAs("levelUpDataNew"), JsonProperty]
    public LevelUpDataWithBaseIntValueAndEvoModifier levelUpData;

    /// <summary>
    /// set to true if this shield can crit
    /// </summary>
    [JsonProperty("canCritical")]
    public bool CanCritical = false;

    /// <summary>
    /// When true, a SHIELDSMASH modifier does not scale damage in Absorb; OnApply can also set it
    /// by chance.
    /// </summary>
    [JsonProperty("unbreakable")]
    public bool Unbreakable = false;

    /// <summary>
    /// Remaining pool, set in OnApply and changed only by Absorb.
    /// </summary>
    int _CurrentHealth;
    /// <summary>
    /// Pool size at application, used in the active description and the quest report.
    /// </summary>
    int _TotalHealth;

    [ReadOnly()]
    [JsonProperty("modifierTypes")]
    public List<string> ModifierTypes;

    /// <summary>
    /// Multiplier and offset for CalculateBuffedValue; OnCreated copies them from the shield this
    /// one was cloned from, or else resets them to 1 and 0.
    /// </summary>
    [SerializeField]
    float _BuffFactor;
    [SerializeField]
    float _BuffAbsolute;

    #region LevelUp

    public float BuffFactor
    {
        get
        {
            return _BuffFactor;
        }
        set
        {
            _BuffFactor = value;
        }
    }

    public float BuffAbsolute
    {
        get
        {
            return _BuffAbsolute;
        }
        set
        {
            _BuffAbsolute = value;
        }
    }

    #endregion LevelUp

    bool IsNormal()
    {
        return Mode == EMode.Normal;
    }

    bool IsPercentOfMaxHP()
    {
        return Mode == EMode.PercentOfMaxHP;
    }

    public enum EMode
    {
        Normal,
        PercentOfMaxHP,
    }

    #region IPerkable

    /// <summary>
    /// The crit bonus also requires Card.IsPerked(this), so perking only matters for shields that
    /// can crit.
    /// </summary>
    public bool CanPerk()
    {
        return CanCritical;
    }

    #endregion IPerkable

    protected override void Awake()
    {
        base.Awake();
    }

    public int GetValue(int evoLevel, int level)
    {
        // An evo level of -1 means the value depends on the card level alone.
        if (-1 == evoLevel)
        {
            // not downgradable
            return levelUpData.ComputeLevelValueWithoutEvo(level);
        }

        // Otherwise the evo level and the card level are merged into one computed level before the
        // evo-aware formula runs.
        int computedCardLevel = CardManager.GetComputedCardLevel(evoLevel, level);
        return levelUpData.ComputeLevelValue(evoLevel, computedCardLevel);
    }

    public int BuffedValue
    {
        get
        {
            return CalculateBuffedValue(Health);
        }
    }

    public int GetBuffedHealth(int evoLevel, int level)
    {
        return CalculateBuffedValue(GetValue(evoLevel, level));
    }

    int CalculateBuffedValue(int value)
    {
        // Example: value 100, factor 1.2 and absolute 10 give (int)(120 + 10) = 130.
        int result = (int)(value * BuffFactor + BuffAbsolute);

        // add crit value
        if (CanCritical
        && SingletonConfig<CardManager>.Instance
        && Card
        && Card.IsPerked(this))
        {
            // The crit percentage starts at the manager's standard and adds each active
            // ModifyCritical on the card. The bonus is taken from the unbuffed value, so value 100
            // with a 20 percent total adds 20, raising the earlier 130 to 150.
            float crit_pct = SingletonConfig<CardManager>.Instance.StandardCriticalPercentage;
            List<ModifyCritical> list = Card.GetActiveEffectsOfType<ModifyCritical>(true);
            for (int i = 0; i < list.Count; i++)
            {
                crit_pct += list[i].GetDirectedValue();
            }
            result += (int)(value * crit_pct * 0.01f);
        }

        return result;
    }

    public int CurrentHealth
    {
        get
        {
            return _CurrentHealth;
        }
    }

    public int TotalHealth
    {
        get
        {
            return _TotalHealth;
        }
    }

    #region Monobehaviour

    public override void OnValidate()
    {
        base.OnValidate();

        if (levelUpData == null)
        {
            // Creates both the container and its inner LevelUpData, because GetData returns the
            // inner object.
            levelUpData = new LevelUpDataWithBaseIntValueAndEvoModifier();
            levelUpData.levelUpData = new LevelUpData();
        }
    }

    #endregion Monobehaviour

    #region CardEffectBase

    public override void OnCreated(Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from)
    {
        base.OnCreated(owner, sequencer, cloned_from);

        // A clone of another shield keeps its buffs, so its pool matches its source; any other
        // source starts unbuffed.
        Shield shield = cloned_from as Shield;
        if (shield)
        {
            BuffFactor = shield.BuffFactor;
            BuffAbsolute = shield.BuffAbsolute;
        }
        else
        {
            BuffFactor = 1.0f;
            BuffAbsolute = 0f;
        }
    }

    void Start()
    {
    }

    public int Absorb(ref int damage, List<string> modifiers, Combatant damage_dealer)
    {
        // Damage arrives as a negative number, so a real hit is below zero.
        if (damage < 0)
        {
            SingletonConfig<OnboardingManager>.Instance.SendEvent("ShieldHit");
        }

        int actual_absorb = _CurrentHealth;

        int max_damage = (int)damage;
        float factor = 1f;

        // A smash on a breakable shield scales the damage up and the pool's absorbing worth down.
        // With a 50 percent break value the factor is 1.5, so damage -30 becomes -45 and a pool of
        // 30 absorbs as if it were 20.
        if (modifiers.Contains("SHIELDSMASH") && false == Unbreakable)
            factor *= (1f + SingletonConfig<CardManager>.Instance.StandardShieldBreakPercentage * 0.01f);

        if (1f != factor)
        {
            actual_absorb = (int)Mathf.Round(_CurrentHealth / factor);
            max_damage = (int)Mathf.Round(damage * factor);
        }

        int before_shield = _CurrentHealth;
        // The shield survives only while the pool stays above zero; reaching exactly zero breaks
        // it. Example: pool 50 and max_damage -30 leave 20, damage becomes 0, and the method
        // returns 30 absorbed.
        if (_CurrentHealth + max_damage > 0)
        {
            //shield absorbs all damage
            _CurrentHealth += max_damage;
            damage = 0;
            return -(_CurrentHealth - before_shield);
        }
        else
        {
            //shield gets destroyed
            damage = damage + actual_absorb;

            // On a break the damage was just reduced by the factor-adjusted pool, so with no smash
            // a pool of 20 and damage -45 leave -25 for the combatant. The performer then
            // refreshes its shield display.
            Combatant combatant = transform.parent.GetComponent<Combatant>();
            if (combatant && combatant.Performer)
            {
                combatant.Performer.UpdateShieldStatus();
            }

            // inform of reactable event
            Combatant performer = transform.parent.GetComponent<Combatant>();
            if (performer && damage_dealer)
            {
                ReactableEvent reactableEvent = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnShieldBreak, damage_dealer, performer);
                performer.InformOfReactableEvent(reactableEvent);
                damage_dealer.InformOfReactableEvent(reactableEvent);
            }

            // DestroyShield runs OnFinished first, so the visible shield is torn down too; the
            // method then returns the pool as it was before the hit.
            DestroyShield();
        }

        return before_shield;
    }

    public void DestroyShield()
    {
        OnFinished();
        Destroy(gameObject);
    }

    public override void OnFinished()
    {
        base.OnFinished();

        // Removes the owner's visible physical shield, but only when one is active.
        if (Owner && Owner.Performer && Owner.Performer.ActiveShield)
        {
            Owner.Performer.ActiveShield.Explode();
            Owner.Performer.DestroyPhysicalShield(0.3f);
        }
    }

    public override void OnApply(GameObject target)
    {
        // Percent mode measures the target when applied: MaxHealth 400 at 25 percent gives 100
        // before buffs. A target without HealthComponent gives 0, which leaves only BuffAbsolute.
        if (EMode.Normal == Mode)
        {
            _CurrentHealth = BuffedValue;
        }
        else
        {
            int max_hp = 0;
            HealthComponent hp = target.GetComponent<HealthComponent>();
            if (hp)
            {
                max_hp = Mathf.RoundToInt(hp.MaxHealth * PercentOfMaxHP * 0.01f);
            }
            _CurrentHealth = CalculateBuffedValue(max_hp);
        }
        // The total is fixed here and Absorb does not change it.
        _TotalHealth = _CurrentHealth;

        Combatant combatant = transform.parent.GetComponent<Combatant>();
        if (combatant && combatant.Performer)
        {
            combatant.Performer.Set_HasShieldEffect(true);
        }

        // The event goes to the shielded combatant and, only if that is someone else, also to the
        // caster, so a self-shield informs once.
        if (combatant && Owner)
        {
            ReactableEvent reactableEvent = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnShield, Owner, combatant);
            combatant.InformOfReactableEvent(reactableEvent);
            if (combatant != Owner)
            {
                Owner.InformOfReactableEvent(reactableEvent);
            }
        }

        // check unbreakable
        if (Owner)
        {
            // Each active ModifyUnbreakableChance on the owner adds its Value in percentage
            // points. A total of 100 or more always succeeds, and a total of 0 succeeds only when
            // Random.value is exactly 0.
            List<ModifyUnbreakableChance> list = Owner.GetActiveEffectsOfType<ModifyUnbreakableChance>(true);
            int chance = 0;
            for (int i = 0; i < list.Count; i++)
            {
                chance += list[i].Value;
            }
            if (UnityEngine.Random.value * 100f <= chance)
            {
                Unbreakable = true;
            }
            if (Unbreakable && combatant)
            {
                CombatantLog.CreateFloater(FloatyTextType.Generic, combatant, "EFFECT_UNBREAKABLE".Localise());
            }
        }

        // delegate rest to base
        base.OnApply(target);

        // agent achievement
        if (Singleton<DungeonFlow>.Instance.PlayerTeam.IsMember(Owner))
        {
            // Quest progress is reported only for player-team casters targeting a combatant, using
            // the full pool size.
            Combatant targetCombatant = target.GetComponent<Combatant>();
            if (targetCombatant)
            {
                SingletonConfig<QuestManager>.Instance.OnShield(Owner, _TotalHealth, targetCombatant);
            }
        }
    }

    #endregion CardEffectBase

    #region ICardLevelUp

    public void ComputeLevelValues(int evoLevel, int level)
    {
        // The same level-up data means shield points in one mode and a percentage in the other, so
        // Mode picks which field receives it.
        if (EMode.Normal == Mode)
        {
            Health = GetValue(evoLevel, level);
        }
        else
        {
            PercentOfMaxHP = GetValue(evoLevel, level);
        }
    }

    public LevelUpData GetData()
    {
        return levelUpData.levelUpData;
    }

    public string GetLevelValueDescription(int evoLevel, int level)
    {
        if (EMode.Normal == Mode)
        {
            return GetValue(evoLevel, level).ToString();
        }
        else
        {
            return GetValue(evoLevel, level).ToString() + "%";
        }
    }

    #endregion ICardLevelUp

    public override string GetEffectName()
    {
        // A shield that carries a status effect type uses the base name; otherwise it shows as
        // plain SHIELD.
        if (StatusEffectType != Card.ECardEffect.None)
        {
            return base.GetEffectName();
        }

        // is a shield
        return "SHIELD";
    }

    public override string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
    {
        if (EMode.Normal == Mode)
        {
            // Normal mode shows the buffed pool unless buffs are ignored. The percent branch uses
            // the single-argument ComputeLevelValue, which ignores the evo level and the buffs.
            return (ignore_buffs ? GetValue(evoLevel, level) : GetBuffedHealth(evoLevel, level)).ToString(); // field value directly
        }
        else
        {
            return levelUpData.ComputeLevelValue(level).ToString() + "%";
        }
    }

    public override string GetEffectDescription(Targeting targeting, bool active)
    {
        CombatantTargeting as_combatant_targeting = targeting as CombatantTargeting;
        if (as_combatant_targeting)
        {
            string description = string.Empty;
            // An active shield shows its current and total pool, and an inactive percent shield
            // gets the percent text. An inactive normal shield returns a text chosen by target
            // mode, without the unbreakable suffix.
            if (active)
            {
                description = string.Format("EFFECT_SHIELD_ACTIVE_NEUTRAL".Localise(), _CurrentHealth, _TotalHealth);
            }
            else if (EMode.Normal == Mode)
            {
                switch (as_combatant_targeting.TargetMode)
                {
                    case Targeting.ETargetMode.Self:
                        return "EFFECT_SHIELD_SELF_NEUTRAL".Localise();
                    case Targeting.ETargetMode.Single:
                        return "EFFECT_SHIELD_SINGLE_NEUTRAL".Localise();
                    case Targeting.ETargetMode.Multi:
                        return "EFFECT_SHIELD_MULTI_NEUTRAL".Localise();
                }
			} else {
				description = "EFFECT_SHIELD_SELF_PCT_MAX_HP".Localise();
			}

			// A description left empty, which happens for a target mode outside the three listed,
			// falls through to the base description.
			if (string.Empty != description)
            {
                if (Unbreakable)
                {
                    description += " : " + "EFFECT_UNBREAKABLE".Localise();
                }
                return description;
            }
        }

        return base.GetEffectDescription(targeting, active);
    }
}
