/*
 * Base card effect that changes a combatant's health by a signed amount: negative damages,
 * positive heals. DealDamageBase subclasses only apply negative deltas, and the other subclasses
 * only apply positive ones. OnApply resolves the target combatant and hooks any Charge component.
 * It then applies the buffed value once, or in OverCharge mode applies it on each OnChargeAdded
 * notification and once more in OnDestroy. Each application goes through DoHealthModification,
 * which assembles the tag list, lets attack responses react, calls the target's HealthComponent
 * and raises reactable events. Buffs copied in OnCreated are combined with Multiplier and critical
 * bonuses in CalculateBuffedValue.
 */
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;
using UnityEngine.Serialization;
using Newtonsoft.Json;

/* An base effect that modifies health */
[RequireComponent (typeof(Targeting))]
public abstract class HealthModifier : CardEffectBase, IChargeNotify, IPerkable
{
    /// <summary>
    /// OnApply turns Automatic into OverCharge when a Charge exists, and into OneOff otherwise.
    /// </summary>
    public enum ModificationMode 
    {
        Automatic,
        OneOff,
        OverCharge,
    }

    // This value will be -ve for a damaging effect
    public abstract int DirectedValue { get;}

    [JsonProperty("mode")]
    public ModificationMode Mode;
    [ReadOnly]
    [JsonProperty("modifierTypes")]
    public List<string> ModifierTypes;
    [HideInInspector]
    public List<string> AdditionalModifiers;
    [JsonProperty]
    [FormerlySerializedAs("levelUpDataNew")]
    public LevelUpDataWithBaseIntValueAndEvoModifier levelUpData;
    [ReadOnly]
    public Card.ECardElement Element;

    [JsonProperty("canCritical")]
    public bool CanCritical;
    [ReadOnly]
    public float BuffFactor; 
    [ReadOnly]
    public int BuffAbsolute;
    [JsonProperty("multiplier")]
    public float Multiplier;

    /// <summary>
    /// Cached on the first OnApply and registered for charge notifications.
    /// </summary>
    private Charge ChargeComponent;
    private Combatant CombatantTarget;
    [HideInInspector]
    public HealthModifier LinkedHealthModifier;  // hack to get around effect and deck skill links.




    /// <summary>
    /// The result is clamped so buffs cannot flip the sign. For example, DirectedValue -10 with
    /// BuffAbsolute +15 gives 5, which is clamped to 0. A DirectedValue of 0 is never clamped.
    /// </summary>
    public int BuffedValue
    {
        get
        {
                   int res = CalculateBuffedValue(DirectedValue);

           // check for cap at 0 if health direction (+- mix equals 0)
           if( DirectedValue < 0 && res > 0 )
           {
              res = 0;
           }
           if( DirectedValue > 0 && res < 0 )
           {
              res = 0;
           } 
           return res;   
        }
    }

    public virtual bool CanPerk()
    {
        return CanCritical;
    }

    public int GetBuffedValue(int evoLevel, int level)
    {
        return CalculateBuffedValue(GetValue(evoLevel, level));
    }

    /// <summary>
    /// Computes value times BuffFactor times Multiplier, plus BuffAbsolute, and the int cast
    /// truncates toward zero. When this effect is perked on its card, it adds value times the
    /// critical percent divided by 100, where the percent is the standard percentage plus every
    /// active ModifyCritical. For example, -20 with neutral buffs and a percent of 50 gives -30.
    /// The critical part uses the unbuffed value.
    /// </summary>
    private int CalculateBuffedValue(int value)
    {
        int res = (int)(value * BuffFactor * Multiplier + BuffAbsolute);
        if (CanCritical && SingletonConfig<CardManager>.Instance != null && Card && Card.IsPerked(this))
        {
            float percent = SingletonConfig<CardManager>.Instance.StandardCriticalPercentage;
            List<ModifyCritical> critical_modifiers = Card.GetActiveEffectsOfType<ModifyCritical>();
            for (int i = 0; i < critical_modifiers.Count; ++i)
            {
                percent += critical_modifiers[i].GetDirectedValue();
            }
            res += (int)(value * percent * 0.01f);
        }
        return res;
    }

    #region CardEffectBase
    public abstract int GetValue(int evoLevel, int level);

    /// <summary>
    /// A clone inherits the source's buffs; otherwise the buffs start neutral at a factor of 1 and
    /// an absolute of 0.
    /// </summary>
    public override void OnCreated(Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from)
	{
        base.OnCreated(owner, sequencer, cloned_from);
		HealthModifier hm = cloned_from as HealthModifier;
		if (hm)
		{
			BuffFactor = hm.BuffFactor;
			BuffAbsolute = hm.BuffAbsolute;
		}
		else
		{
			BuffFactor = 1.0f;
			BuffAbsolute = 0;
		}
	}

    // IChargeNotify
	public void OnChargeAdded(Charge charge_component, bool effective)
    {
        // For charge over, we will always do the ChargeTick - doesnt matter
        // the side effect will be handled accordingly
		if (Mode == ModificationMode.OverCharge && ChargeComponent != null && ChargeComponent.ChargeCounter.CurrentValue > 0)
        {
			// Only charge-driven effects whose counter is above zero apply on a tick.
			ApplyDamageOverCharge(effective);
		}
	}

	/// <summary>
	/// Drown applies only when the counter equals its end value, scaled by that end value. For
	/// example, buffed -5 with an end of 4 gives one hit of -20 on that tick. When effective is
	/// false, a miss floater is shown and health is untouched.
	/// </summary>
	private void ApplyDamageOverCharge(bool effective)
	{
		float val = BuffedValue;
		if (StatusEffectType == Card.ECardEffect.Drown)
        {
			if (ChargeComponent.ChargeCounter.CurrentValue != ChargeComponent.ChargeCounter.EndValue)
				return;

            val *= ChargeComponent.ChargeCounter.EndValue;    
		}
		int health_delta = Mathf.RoundToInt(val);
		if (effective)
        {
			DoHealthModification(health_delta);
			// Flinch is triggered only on damage, and never for flurry charges.
			if (health_delta < 0 && CombatantTarget && CombatantTarget.Performer && (ChargeComponent as FlurryCharge) == null)
            {
				CombatantTarget.Performer.SetTrigger("Flinch");
			}
		}
		else if (CombatantTarget && CombatantTarget.Performer)
        {
			CombatantLog.CreateFloater(Game.FloatyTextType.FlurryMiss, CombatantTarget, "HUD_MISS".Localise());
		}
    }

    public override void OnApply(GameObject target)
    {
		// A card target resolves to its owner; otherwise the combatant is taken from this effect's
		// parents. This happens before base.OnApply runs.
		Card card = target.GetComponent<Card>();
		if(card)
		{
			CombatantTarget = card.Owner;        
		}
		else
		{
			CombatantTarget = GetComponentInParent<Combatant>();
		}        
        base.OnApply(target);

		// The charge is looked up only once, so this effect is not registered for notifications
		// twice.
		if (ChargeComponent == null)
        {
			ChargeComponent = GetComponent<Charge>();
			if(ChargeComponent)
			{
				ChargeComponent.AddItemToNotify(this);
			}
		}

		if (Mode == ModificationMode.Automatic)
		{
            // Mode is overwritten, so this choice sticks for later applications.
            Mode = (ChargeComponent != null ? ModificationMode.OverCharge : ModificationMode.OneOff);
		}

		if (Mode == ModificationMode.OverCharge && ChargeComponent != null)
        {
			if(Owner && (ChargeComponent as FlurryCharge) == null)
			{
				// Non-flurry damage over time announces its BuffedValue to the owner and the
				// target instead of applying it now.
				ReactableEvent refDOTAppliedEventData = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnDamageOverTimeApplied, Owner, CombatantTarget, BuffedValue);
				Owner.InformOfReactableEvent(refDOTAppliedEventData);

				//recipient of the DOT might have a reaction to it as well.
				if (CombatantTarget)
				{
					CombatantTarget.InformOfReactableEvent(refDOTAppliedEventData);
				}
			}
			
		}
		else if (CombatantTarget != null)
		{
			if (StatusEffectType == Card.ECardEffect.Counter)
			{
				var text = StatusEffectActivate;
				CombatantLog.CreateFloater(Game.FloatyTextType.Generic, CombatantTarget, text);
			}
			// Runs whenever the effect is not OverCharge with a charge, including OverCharge
			// without a charge.
			DoHealthModification(BuffedValue);
		}
	}

    /// <summary>
    /// Returns early on the wrong sign: damage effects ignore deltas of 0 or more, and others
    /// ignore deltas of 0 or less, so 0 is never applied.
    /// </summary>
    private void DoHealthModification(int health_delta)
    {
        DealDamageBase dd = this as DealDamageBase;
        if (dd && health_delta >= 0)
        {
            return;
        }
        if (dd == null && health_delta <= 0)
        {
            return;
        }

        // Add 'HitReact' trigger for target unless Recoil
        if (CombatantTarget.gameObject != transform.parent.gameObject)
        {
            // HitReact is skipped when the target's object is this effect's parent.
            CombatantTarget.Performer.SetTrigger("HitReact");
        }

        // The caster stays null when the sequencer has no card or owner; the caster-only events
        // below are then skipped.
        Combatant caster = null;
        if (Sequencer && Sequencer.Card && Sequencer.Card.Owner)
        {
            caster = Sequencer.Card.Owner;
        }

        int health_modified = 0;

        // Build the complete modifiers list for this damage - the full list derived from combining the complete heirachy of sources 
        // dish'ing out the damage.
        List<string> modifiers = new List<string>();
        // A local copy, so the tag removals below leave ModifierTypes untouched.
        modifiers.AddRange(ModifierTypes);
        if (AdditionalModifiers != null && AdditionalModifiers.Count > 0)
        {
            modifiers.AddRange(AdditionalModifiers);
        }

        /* Attack Counters */
        if (Mode == ModificationMode.OneOff && dd)
        {
            // Attack responses see the list before unperked PIERCE and SHIELDSMASH tags are
            // removed.
            List<CombatantAttackResponse> attack_responses = CombatantTarget.GetActiveEffectsOfType<CombatantAttackResponse>();
            foreach (CombatantAttackResponse response in attack_responses)
            {
                response.OnAttacked(caster, CombatantTarget, modifiers);
            }
            CombatantTarget.SendMessageToActiveEffects("HitTaken");
        }

        bool over_time = false;
        // Only non-flurry charge-driven effects count as over time.
        if (Mode == ModificationMode.OverCharge && ChargeComponent && !(ChargeComponent is FlurryCharge))
        {
            over_time = true;
        }

        if (CanPerk())
        {
            /* Remove any perkable modifiers that are not perked */
            if (Card && !Card.IsPerked(this))
            {
                // Perkable tags stay only when the card has perked this effect.
                modifiers.Remove(Card.ECardDamageType.ShieldSmash.ToString().ToUpper());
                modifiers.Remove(Card.ECardDamageType.Pierce.ToString().ToUpper());
            }
        }
        
        // The returned value is the delta actually applied; a negative value means damage was
        // dealt.
        health_modified = CombatantTarget.GetComponent<HealthComponent>().ModifyHealth(health_delta, modifiers, caster, over_time, this);

        /* Effect Counters
         * If we are damaging/healing by applying CardEffect over many notificaitons, then we shouldn't count them as
         * effects as the players will see pleanty of floaties in the log (each triggering counters everytime)*/
        FlurryCharge flurry = GetComponent<FlurryCharge>();
        // One-off effects and flurries trigger counters; per-tick damage over time does not.
        if (Mode == ModificationMode.OneOff || flurry != null)
        {
            /* Health based counters */
            if (dd && (health_modified < 0))
            {
                List<CardEffectBase> effect_counters = CombatantTarget.GetActiveEffectsOfType<CardEffectBase>(false);
                foreach (CardEffectBase effect in effect_counters)
                {
                    effect.OnEvent(CardEffectBase.EEffectEvent.HealthDamageTaken);
                }

                // The event carries the damage as a positive amount and is sent only when a caster
                // exists.
                ReactableEvent reactEventData = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnAttackType, Card.AttackType, caster, CombatantTarget, -health_modified);
                if (caster)
                {
                    caster.InformOfReactableEvent(reactEventData);
                }
                
                //recipient of the attack might have a reaction to it as well.
                if (caster)
                {
                    CombatantTarget.InformOfReactableEvent(reactEventData);
                }
            }
        }

        if (health_modified < 0 && dd)
        {
            // Raised in every mode; the target always receives it, and the caster only when one
            // exists.
            ReactableEvent reactAttackReceivedEventData = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnDamage, caster, CombatantTarget, -health_modified);
            CombatantTarget.InformOfReactableEvent(reactAttackReceivedEventData);

            //recipient of the attack might have a reaction to it as well.
            if (caster)
            {
                caster.InformOfReactableEvent(reactAttackReceivedEventData);
            }
        }

        if (LinkedHealthModifier)
        {
            // The linked modifier receives the applied delta, not the requested one.
            LinkedHealthModifier.OnHealthModified(health_modified);
        }

        // Tell the Brag Manager to check archetype abilities after the damage
        // has been done to the player(s).
        Singleton<BragManager>.Instance.OnCheckArchetypeHealth();
    }

    protected virtual void OnHealthModified(int delta)
    {
    }
    #endregion

    /// <summary>
    /// Builds the parent tags plus the element and the targeting mode, adding the mode only once.
    /// ModifierTypes is replaced and true is returned when the result differs.
    /// </summary>
    public virtual bool UpdateModifiers(List<string> parent_modifiers)
    {
        List<string> modifiers = new List<string>();
        modifiers.AddRange(parent_modifiers);
        modifiers.Add(Element.ToString().ToUpper());

        CombatantTargeting ct = GetComponent<CombatantTargeting>();
        if (ct != null && !modifiers.Contains(ct.TargetMode.ToString().ToUpper()))
        {
            modifiers.Add(ct.TargetMode.ToString().ToUpper());
        }

        (ModifierTypes = ModifierTypes.Distinct().ToList()).Sort();
        if (!ModifierTypes.SequenceEqual(modifiers))
        {
            ModifierTypes = modifiers;
            return true;
        }
        return false;
    }

    void OnDestroy()
    {
        /* Apply damage even if we are destroyed - we are dealing DoT, it should
           apply regardless if the actual GO is destroyed */
        if (enabled && Mode == ModificationMode.OverCharge && ChargeComponent != null && CombatantTarget != null)
        {
            // A pending OverCharge effect applies one last effective tick when destroyed, provided
            // it is enabled and has a charge and a target.
            ApplyDamageOverCharge(true);
        }
    }
}
