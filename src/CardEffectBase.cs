/*
 * Abstract base component for card effects that sit under a combatant or a card. Awake finds the
 * status particle prefab, and OnCreated then sets the owner and sequencer. IsValidTarget screens a
 * target through shield, resurrection and random resistance checks, and only after that does
 * OnApply start charges, crit and status visuals and reactable events, and end or stack other
 * active effects. Update shows or hides the spawned particles during limit breaks, while
 * OnFinished and Terminate tear the effect down and notify its sequencer or EffectTarget. The
 * info-text methods all share one static StringBuilder.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Serialization;

public abstract class CardEffectBase : EvolutionTarget
{
	/// <summary>
	/// Event kinds passed to OnEvent, which asks CardManager which status effects that event ends.
	/// </summary>
	public enum EEffectEvent
	{
		HealthDamageTaken = 0
	}

	/// <summary>
	/// Raw localisation key; Title localises it when it is not empty.
	/// </summary>
	public string title;

	/// <summary>
	/// Localisation key for the description; when it is empty, the ability's name can stand in (see
	/// InfoOverride).
	/// </summary>
	[Inspect]
	[SerializeField]
	[FormerlySerializedAs("InfoOverride")]
	private string infoOverride;

	public bool DisplayTargetTypeInInfo;

	[HideInInspector]
	public CardSequencer Sequencer;

	/// <summary>
	/// Set by OnCreated; exposed read-only as Owner.
	/// </summary>
	protected Combatant _Owner;

	[HideInInspector]
	public ArchetypeAbility Ability;

	[FormerlySerializedAs("EffectIcon")]
	[JsonProperty("statusEffectType")]
	public Card.ECardEffect StatusEffectType;

	[Background("ValidateOnDemandStatusEffect")]
	public OnDemandGameObject onDemandStatusEffectPrefab;

	/// <summary>
	/// Resolved in Awake; while it is null, CreateStatusEffect spawns nothing.
	/// </summary>
	private GameObject statusEffectPrefab;

	[Inspect("HasStatusEffectPrefab")]
	public AttachmentPoint StatusEffectAttachment;

	[Inspect("HasStatusEffectPrefab")]
	[JsonProperty("statusEffectAttached")]
	public bool StatusEffectAttached;

	/// <summary>
	/// Spawned particle instance. It is kept only for effects that have a Charge or are Shields;
	/// otherwise CreateStatusEffect clears it right after spawning, so Update, ShutdownParticles
	/// and OnFinished leave those particles alone.
	/// </summary>
	private ParticleSystemAutoDestroy StatusEffect;

	[JsonProperty]
	public bool permanent;

	/// <summary>
	/// Set true by OnApply.
	/// </summary>
	protected bool applied;

	public bool UseCustomIdle;

	[Inspect("ShouldUseCustomIdle")]
	public string CustomIdle;

	public Material CustomMaterial;

	/// <summary>
	/// One builder shared by every effect instance, created lazily by the StringBuilder property.
	/// </summary>
	public static StringBuilder _StringBuilder;

	/// <summary>
	/// Tries the own title first, then the key for a non-zero type, e.g. Radiation gives
	/// "EFFECT_RADIATION_INFO", and last a visible placeholder built from the object name.
	/// </summary>
	public string Title
	{
		get
		{
			if (title != string.Empty)
			{
				return title.Localise();
			}
			if (StatusEffectType != 0)
			{
				return StringExtension.Localise("EFFECT_" + StatusEffectType.ToString().ToUpper() + "_INFO");
			}
			return $"*** TEMP {base.name} ***";
		}
	}

	public string StatusEffectActivate
	{
		get
		{
			if (StatusEffectType != 0)
			{
				return StringExtension.Localise("EFFECT_" + StatusEffectType.ToString().ToUpper() + "_ACTIVATE");
			}
			return string.Empty;
		}
	}

	public virtual void OnValidate()
	{
	}

	/// <summary>
	/// Returns the ability's name only when the own key is empty and the ability has
	/// overrideEffectInfo set; otherwise returns the own key, which may be empty.
	/// </summary>
	public string InfoOverride
	{
		get
		{
			if (infoOverride == string.Empty && Ability && Ability.overrideEffectInfo)
			{
				return Ability.abilityName;
			}
			return infoOverride;
		}
	}

	public Combatant Owner => _Owner;

	/// <summary>
	/// Set in OnApply from the target's Combatant; used by the terminate and radiation pass.
	/// </summary>
	private Combatant AffectedCombatant { get; set; }

	/// <summary>
	/// Null when there is no sequencer or the sequencer has no card.
	/// </summary>
	public Card Card
	{
		get
		{
			if (Sequencer && Sequencer.Card)
			{
				return Sequencer.Card;
			}
			return null;
		}
	}

	private Color ValidateOnDemandStatusEffect()
	{
		return onDemandStatusEffectPrefab.GetInspectorColor();
	}

	public bool Hidden { get; set; }

	private bool ShouldUseCustomIdle()
	{
		return UseCustomIdle;
	}

	protected override void Awake()
	{
		base.Awake();
		// Starts from the serialized on-demand reference and falls back to CardManager's
		// per-effect prefab when it is unset.
		OnDemandGameObject onDemandGameObject = onDemandStatusEffectPrefab;
		if (onDemandGameObject == null || onDemandGameObject.IsNull)
		{
			// CreateFloatyText effects never take the CardManager fallback.
			if (this as CreateFloatyText == null)
			{
				onDemandGameObject = SingletonConfig<CardManager>.Instance.GetStatusEffectPrefab(this);
			}
		}
		// The prefab is usable only if the level loader has already registered this GUID;
		// otherwise statusEffectPrefab stays null and this effect never spawns particles.
		if (Singleton<AsyncLevelLoader>.Instance && onDemandGameObject != null && !onDemandGameObject.IsNull && 
			Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(onDemandGameObject.GUID))
		{
			OnDemandGameObject registeredReference = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[onDemandGameObject.GUID] as OnDemandGameObject;
			if (registeredReference != null)
			{
				statusEffectPrefab = registeredReference.GetReference();
			}
		}
	}

	/// <summary>
	/// cloned_from is ignored at this level; subclasses may use it.
	/// </summary>
	public virtual void OnCreated(Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from)
	{
		_Owner = owner;
		Sequencer = sequencer;
	}

	public virtual void OnCardUsed()
	{
	}

	/// <summary>
	/// Drives inspector visibility of the attachment fields: true when a prefab is set or the
	/// effect type is not None.
	/// </summary>
	private bool HasStatusEffectPrefab()
	{
		if ((onDemandStatusEffectPrefab == null || onDemandStatusEffectPrefab.IsNull) && StatusEffectType == Card.ECardEffect.None)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns false to reject a target and sets text_tag only on a resistance roll. Targets
	/// without a Combatant, such as cards, are always accepted.
	/// </summary>
	public virtual bool IsValidTarget(GameObject target, ref string text_tag, Card card)
	{
		Charge charge = GetComponent<Charge>();
		Combatant targetCombatant = target.GetComponent<Combatant>();
		if (targetCombatant)
		{
			// Shield blocking applies only to Attack or DeBuff cards aimed at another faction.
			if (card && (card.CardType == Card.ECardType.Attack || card.CardType == Card.ECardType.DeBuff) && Owner && targetCombatant.Faction != Owner.Faction)
			{
				bool isDamageEffect = this as DealDamageBase != null;
				if ((targetCombatant.CurrentShield != null))
				{
					Tags cardTags = card.GetComponent<Tags>();
					bool pierced = false;
					if (cardTags)
					{
						// Pierce is detected by the upper-cased enum name among the card's tag
						// names.
						if (cardTags.Names.Contains(Card.ECardDamageType.Pierce.ToString().ToUpper()))
						{
							pierced = true;
						}
					}
					// When the shield holds (not pierced, or unbreakable), non-damage effects are
					// rejected, and so are damage effects whose non-zero status type is not in
					// NotBlockedByShields; plain damage with a zero type still passes.
					if (!pierced || targetCombatant.CurrentShield.Unbreakable)
					{
						if (!isDamageEffect)
						{
							return false;
						}
						if (StatusEffectType != 0 && !SingletonConfig<CardManager>.Instance.NotBlockedByShields.Contains(StatusEffectType))
						{
							return false;
						}
					}
				}
			}
			// A Shield effect from an ability cannot replace a stronger shield, e.g. BuffedValue
			// 20 against a current shield with health 30 is rejected.
			if (targetCombatant.CurrentShield)
			{
				Shield shield = this as Shield;
				if (shield != null && Ability != null && shield.BuffedValue < targetCombatant.CurrentShield.CurrentHealth)
				{
					return false;
				}
			}
			HealthComponent targetHealth = target.GetComponent<HealthComponent>();
			// Only a Resurrect effect may target a combatant that is resurrecting.
			if (targetHealth && targetHealth.Resurrecting && this as Resurrect == null)
			{
				return false;
			}
			// Rolls once for each element the target has, so more elements mean more chances to
			// resist, and no elements mean no roll. With resistance 25, a roll resists when
			// Random.value * 100 is at most 25.
			foreach (Card.ECardElement element in targetCombatant.Elements)
			{
				List<ModifyResistance> activeEffectsOfType = targetCombatant.GetActiveEffectsOfType<ModifyResistance>(exclude_permanent: true);
				int resistanceTo = ModifyResistance.GetResistanceTo(activeEffectsOfType, this);
				if (resistanceTo >= Random.value * 100f)
				{
					text_tag = string.Format(StringExtension.Localise("EFFECT_RESIST_ACTIVATE"), StringExtension.Localise($"EFFECT_{StatusEffectType.ToString().ToUpper()}_INFO"));
					return false;
				}
			}
			return true;
		}
		Card targetCard = target.GetComponent<Card>();
		return true;
	}

	/// <summary>
	/// Runs only while a particle instance is kept. A disappearing host hides it. During a limit
	/// break, it shows only for the owner's own limit-break card, and it hides non-shield effects
	/// and shields on the limit breaker's faction. Outside limit breaks it is shown.
	/// </summary>
	public virtual void Update()
	{
		if (StatusEffect)
		{
			Combatant combatantPerformingLimitBreak = Game.Instance.GetCombatantPerformingLimitBreak();
			Combatant hostCombatant = GetComponentInParent<Combatant>();
			if (hostCombatant != null && hostCombatant.Performer != null && hostCombatant.Performer.Disappearing)
			{
				StatusEffect.gameObject.SetActive(value: false);
			}
			else if (combatantPerformingLimitBreak)
			{
				if (combatantPerformingLimitBreak == Owner && Card && Card.LimitBreak)
				{
					StatusEffect.gameObject.SetActive(value: true);
				}
				else
				{
					Shield shield = this as Shield;
					bool sameFactionAsLimitBreaker = false;
					if (Owner && Owner.Faction == combatantPerformingLimitBreak.Faction)
					{
						sameFactionAsLimitBreaker = true;
					}
					if (shield == null || sameFactionAsLimitBreaker)
					{
						if (StatusEffect.gameObject.activeSelf)
						{
							// Audio components are destroyed the first time the object is hidden,
							// so if it is shown again later it stays silent.
							AudioSource[] audioSources = StatusEffect.GetComponentsInChildren<AudioSource>();
							foreach (AudioSource audioSource in audioSources)
							{
								Object.Destroy(audioSource);
							}
						}
						StatusEffect.gameObject.SetActive(value: false);
					}
				}
			}
			else
			{
				StatusEffect.gameObject.SetActive(value: true);
			}
		}
	}

	/// <summary>
	/// Needs Card to be non-null. Becomes a crit when any PerkActivator on the card controls this
	/// HealthModifier or Shield, is perked up, and the effect allows criticals.
	/// </summary>
	public void DoCritEffect(Combatant combatant)
	{
		HealthModifier healthModifier = this as HealthModifier;
		Shield shield = this as Shield;
		bool isCritical = false;
		PerkActivator[] perkActivators = Card.GetComponents<PerkActivator>();
		for (int i = 0; i < perkActivators.Length; i++)
		{
			if (healthModifier && perkActivators[i].ControlsPerk(healthModifier) && perkActivators[i].PerkedUp && healthModifier.CanCritical)
			{
				isCritical = true;
			}
			if (shield && perkActivators[i].ControlsPerk(shield) && perkActivators[i].PerkedUp && shield.CanCritical)
			{
				isCritical = true;
			}
		}
		if (isCritical)
		{
			CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, StringExtension.Localise("EFFECT_CRITICALHIT_ACTIVATE"));
			if (Owner)
			{
				// The CriticalHit event goes to the owner and, if present, the affected combatant.
				ReactableEvent ev = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnStatusEffect, Card.ECardEffect.CriticalHit, Owner, combatant);
				Owner.InformOfReactableEvent(ev);
				if (combatant)
				{
					combatant.InformOfReactableEvent(ev);
				}
			}
			// The crit visual comes from the StatusEffectVFX entry at index 15 and is spawned only
			// if its GUID is registered with the loader; it is parented to the combatant's slot
			// with its world pose kept.
			List<CardManager.PerkEffect> effects = SingletonConfig<CardManager>.Instance.StatusEffectVFX[15].effects;
			if (effects != null && effects.Count > 0 && effects[0].standardEffect != null && !effects[0].standardEffect.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(effects[0].standardEffect.GUID))
			{
				OnDemandGameObject onDemandGameObject = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[effects[0].standardEffect.GUID] as OnDemandGameObject;
				if (onDemandGameObject != null)
				{
					GameObject reference = onDemandGameObject.GetReference();
					GameObject critEffect = Object.Instantiate(reference);
					critEffect.transform.position = combatant.Performer.Slot.transform.position;
					critEffect.transform.rotation = combatant.Performer.Slot.transform.rotation;
					critEffect.transform.SetParent(combatant.Performer.Slot.transform, worldPositionStays: true);
				}
			}
		}
	}

	public virtual void OnApply(GameObject target)
	{
		applied = true;
		// Defaults to the combatant this effect is parented under, so the effect must have a
		// parent transform.
		Combatant combatant = base.transform.parent.GetComponent<Combatant>();
		Charge charge = GetComponent<Charge>();
		if (charge)
		{
			charge.OnApply(Owner, target, this);
		}
		Card targetCard = target.GetComponent<Card>();
		// For a card target that has a button, the affected combatant becomes the card's owner.
		// Deck particles use the CardTargeting name unless it is empty or "None"; otherwise a
		// CardSpeedWarp shows Haste or Slow.
		if (targetCard && targetCard.CardButton)
		{
			combatant = targetCard.Owner;
			CardTargeting cardTargeting = GetComponent<CardTargeting>();
			if (cardTargeting && cardTargeting.DeckEffectorParticles != string.Empty && cardTargeting.DeckEffectorParticles != "None")
			{
				targetCard.CardButton.CreateParticleEffect(cardTargeting.DeckEffectorParticles);
			}
			else
			{
				CardSpeedWarp cardSpeedWarp = this as CardSpeedWarp;
				if (cardSpeedWarp)
				{
					if (cardSpeedWarp.SpeedUp)
					{
						targetCard.CardButton.CreateParticleEffect("Haste");
					}
					else
					{
						targetCard.CardButton.CreateParticleEffect("Slow");
					}
				}
			}
		}
		if (combatant && combatant.Performer)
		{
			if (combatant.UI && StatusEffectType != 0)
			{
				combatant.UI.StatusEffectsChanged = true;
			}
			// FlurryCharge effects skip the crit check and status particles here.
			FlurryCharge flurry = GetComponent<FlurryCharge>();
			if (Card && flurry == null)
			{
				DoCritEffect(combatant);
			}
			if (flurry == null)
			{
				CreateStatusEffect(combatant);
			}
			if (Owner && StatusEffectType != 0)
			{
				ReactableEvent ev = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnStatusEffect, StatusEffectType, Owner, combatant);
				Owner.InformOfReactableEvent(ev);
				if (combatant)
				{
					combatant.InformOfReactableEvent(ev);
				}
			}
		}
		// A counter value of -1 is shown by GetEffectDurationString as nothing elapsed. Caster
		// charges track the sequencer card's owner. Target charges reset only for non-DestroyCard
		// effects whose target has a card in play that is not WaitingToFinish.
		TurnCharge turnCharge = GetComponent<TurnCharge>();
		if (turnCharge && Sequencer)
		{
			switch (turnCharge.WhichCombatant)
			{
			case TurnCharge.EWhichCombatant.Caster:
				turnCharge.ChargeCombatant = Sequencer.Card.Owner;
				turnCharge.ChargeCounter.CurrentValue = -1f;
				break;
			case TurnCharge.EWhichCombatant.Target:
				turnCharge.ChargeCombatant = combatant;
				if (this as DestroyCard == null && combatant != null && combatant.CardInPlay != null && combatant.CardInPlay.CurrentState != Card.ECardState.WaitingToFinish)
				{
					turnCharge.ChargeCounter.CurrentValue = -1f;
				}
				break;
			}
		}
		NotchCharge notchCharge = GetComponent<NotchCharge>();
		if (notchCharge)
		{
			// Resets for non-limit-break cards. With no card or a limit-break card, it resets only
			// when the ability's performer is an ArchetypeAbilityApplyEffects.
			if (Card && !Card.LimitBreak)
			{
				notchCharge.ChargeCounter.CurrentValue = -1f;
			}
			else if (Ability && Ability.performerPrefab && Ability.performerPrefab as ArchetypeAbilityApplyEffects != null)
			{
				notchCharge.ChargeCounter.CurrentValue = -1f;
			}
		}
		FlurryCharge flurryCharge = GetComponent<FlurryCharge>();
		if (flurryCharge)
		{
			flurryCharge.CalculateHits(this, target);
		}
		// The terminate and stacking pass below runs only for combatant targets.
		List<CardManager.StatusEffectTerminateData.Item> effectsToTerminate = GetEffectsToTerminate();
		AffectedCombatant = target.GetComponent<Combatant>();
		if (!AffectedCombatant)
		{
			return;
		}
		List<CardEffectBase> effectsToRemove = new List<CardEffectBase>();
		RadiationSickness radiationSickness = null;
		List<CardEffectBase> activeEffectsOfType = AffectedCombatant.GetActiveEffectsOfType<CardEffectBase>(exclude_permanent: false);
		foreach (CardEffectBase activeEffect in activeEffectsOfType)
		{
			// Ability-owned effects are considered only when they share this effect's Id.
			if (activeEffect.Ability && Id != activeEffect.Id)
			{
				continue;
			}
			CardManager.StatusEffectTerminateData.Item item = effectsToTerminate.Find((CardManager.StatusEffectTerminateData.Item x) => x.EffectType == activeEffect.StatusEffectType);
			if (item != null)
			{
				Charge activeEffectCharge = activeEffect.GetComponent<Charge>();
				// FillCharge adds the remaining amount, e.g. EndValue 3 and current 1 adds 2, so
				// the counter reaches its end.
				if (item.DestroyMode == EStatusEffectDestroyMode.FillCharge && activeEffectCharge)
				{
					activeEffectCharge.AddCharge(activeEffectCharge.ChargeCounter.EndValue - activeEffectCharge.ChargeCounter.CurrentValue);
				}
				else if (item.DestroyMode == EStatusEffectDestroyMode.Remove)
				{
					effectsToRemove.Add(activeEffect);
				}
				if (item.TextTag != string.Empty)
				{
					CombatantLog.CreateFloater(Game.FloatyTextType.Generic, AffectedCombatant, StringExtension.Localise(item.TextTag));
				}
				if (item.SoundEffect)
				{
					Performer.PlaySound(item.SoundEffect, Game.Instance.CentreMarker.transform.position);
				}
			}
			// Radiation stacks: each existing RadiationSickness found gains one level, and this
			// new radiation effect is queued for removal.
			if (StatusEffectType == Card.ECardEffect.Radiation)
			{
				RadiationSickness foundSickness = activeEffect.GetComponent<RadiationSickness>();
				if (foundSickness != null)
				{
					radiationSickness = foundSickness;
					radiationSickness.ComputeLevelValues(0, radiationSickness.Level + 1);
					effectsToRemove.Add(this);
				}
			}
		}
		// With no sickness found, a new sickness object is created beside this effect, tied to
		// this GameObject's lifetime, given "Radiation" level data, then created and applied to
		// the same target.
		if (StatusEffectType == Card.ECardEffect.Radiation && radiationSickness == null)
		{
			GameObject sicknessObject = new GameObject();
			sicknessObject.transform.SetParent(base.transform.parent);
			sicknessObject.name = "RadiationSickness";
			DestroyOnGODestroyed destroyOnGODestroyed = sicknessObject.AddComponent<DestroyOnGODestroyed>();
			destroyOnGODestroyed.Target = base.gameObject;
			radiationSickness = sicknessObject.AddComponent<RadiationSickness>();
			radiationSickness.LevelUpData = new LevelUpDataWithBaseIntValue();
			radiationSickness.LevelUpData.levelUpData = new LevelUpData("Radiation");
			radiationSickness.OnCreated(Owner, Sequencer, null);
			radiationSickness.OnApply(target);
		}
		// Removal waits until the scan is done. Each effect gets OnFinished before its GameObject
		// is destroyed.
		foreach (CardEffectBase effectToRemove in effectsToRemove)
		{
			effectToRemove.OnFinished();
			Object.Destroy(effectToRemove.gameObject);
		}
	}

	public void CreateStatusEffect(Combatant combatant)
	{
		// Stops when particles are already kept or no prefab was resolved. Because non-charge,
		// non-shield effects drop their reference, this guard does not stop repeat spawns for
		// them.
		if (StatusEffect != null || statusEffectPrefab == null)
		{
			return;
		}
		if (StatusEffectType != 0 && !SingletonConfig<CardManager>.Instance.HideActivationText.Contains(StatusEffectType))
		{
			CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, StringExtension.Localise($"EFFECT_{StatusEffectType.ToString().ToUpper()}_ACTIVATE"));
		}
		GameObject statusEffectObject = Object.Instantiate(statusEffectPrefab);
		if (statusEffectObject)
		{
			// Passive-buff abilities get silent particles.
			if (Ability && Ability.performerPrefab as ArchetypeAbilityPassiveBuff != null)
			{
				AudioSource[] audioSources = statusEffectObject.GetComponents<AudioSource>();
				for (int i = 0; i < audioSources.Length; i++)
				{
					Object.Destroy(audioSources[i]);
				}
			}
			StatusEffect = statusEffectObject.GetComponent<ParticleSystemAutoDestroy>();
			if (StatusEffect == null)
			{
				StatusEffect = statusEffectObject.AddComponent<ParticleSystemAutoDestroy>();
			}
			if (StatusEffect)
			{
				// Falls back to the performer's slot when the named attachment point is missing.
				Transform attachment = combatant.Performer.GetAttachment(StatusEffectAttachment);
				if (attachment == null)
				{
					attachment = combatant.Performer.Slot.transform;
				}
				if (StatusEffectAttached)
				{
					// Attached particles follow the attachment with zeroed local pose. ArenaCentre
					// is then moved under the slot with its world pose kept, and particle scale
					// follows the performer unless IgnoreScale is present.
					StatusEffect.transform.SetParent(attachment, worldPositionStays: false);
					StatusEffect.transform.localPosition = Vector3.zero;
					StatusEffect.transform.localRotation = Quaternion.identity;
					if (StatusEffectAttachment == AttachmentPoint.ArenaCentre)
					{
						StatusEffect.transform.SetParent(combatant.Performer.Slot.transform, worldPositionStays: true);
					}
					if (StatusEffect.gameObject.GetComponent<IgnoreScale>() == null)
					{
						ParticleSystemScale particleSystemScale = StatusEffect.gameObject.AddComponent<ParticleSystemScale>();
						particleSystemScale.AddInfluencer(combatant.Performer.transform);
					}
				}
				else
				{
					// Unattached particles copy the attachment's pose once and then live under the
					// slot.
					StatusEffect.transform.position = attachment.position;
					StatusEffect.transform.rotation = attachment.rotation;
					StatusEffect.transform.SetParent(combatant.Performer.Slot.transform, worldPositionStays: true);
				}
				Charge charge = GetComponent<Charge>();
				Shield shield = this as Shield;
				if (charge == null && shield == null)
				{
					StatusEffect = null;
				}
			}
		}
	}

	/// <summary>
	/// Looks up by this effect's status type; subclasses may override.
	/// </summary>
	public virtual List<CardManager.StatusEffectTerminateData.Item> GetEffectsToTerminate()
	{
		return SingletonConfig<CardManager>.Instance.GetStatusEffectsToTerminate(StatusEffectType);
	}

	public virtual void OnDamaged()
	{
	}

	public virtual void OnCardFinished(Card c)
	{
	}

	/// <summary>
	/// The default says the effect is finished at once; subclasses with lasting state override it.
	/// </summary>
	public virtual bool IsFinished()
	{
		return true;
	}

	public virtual void OnFinished()
	{
		// An unparented effect does nothing here.
		if (base.transform.parent == null)
		{
			return;
		}
		Combatant parentCombatant = base.transform.parent.GetComponent<Combatant>();
		if (parentCombatant && parentCombatant.UI && StatusEffectType != 0)
		{
			parentCombatant.UI.StatusEffectsChanged = true;
		}
		// The sequencer is notified when one is set; otherwise the nearest EffectTarget above this
		// effect is.
		if (Sequencer)
		{
			Sequencer.OnEffectFinished(this);
		}
		else
		{
			EffectTarget effectTarget = GetComponentInParent<EffectTarget>();
			if (effectTarget)
			{
				effectTarget.OnEffectRemoved(this);
			}
		}
		if (StatusEffect)
		{
			StatusEffect.ShutDown();
		}
		CardTargeting cardTargeting = GetComponent<CardTargeting>();
		Card parentCard = GetComponentInParent<Card>();
		// The Haste or Slow shutdown is reached only when a CardTargeting exists whose particle
		// name is empty or "None", and the parent card has a button.
		if (!cardTargeting || cardTargeting.DeckEffectorParticles == null || !parentCard || !parentCard.CardButton)
		{
			return;
		}
		if (cardTargeting && cardTargeting.DeckEffectorParticles != string.Empty && cardTargeting.DeckEffectorParticles != "None")
		{
			parentCard.CardButton.ShutdownParticleEffect(cardTargeting.DeckEffectorParticles, immediate: false);
			return;
		}
		CardSpeedWarp cardSpeedWarp = this as CardSpeedWarp;
		if (cardSpeedWarp)
		{
			if (cardSpeedWarp.SpeedUp)
			{
				parentCard.CardButton.ShutdownParticleEffect("Haste", immediate: false);
			}
			else
			{
				parentCard.CardButton.ShutdownParticleEffect("Slow", immediate: false);
			}
		}
	}

	public void ShutdownParticles()
	{
		if (StatusEffect)
		{
			StatusEffect.ShutDown();
		}
	}

	public virtual string GetEffectInfoSecondaryValue(int evoLevel, int level)
	{
		return string.Empty;
	}

	public virtual string GetEffectInfoValue(int evoLevel, int level, bool ignore_buffs = false)
	{
		return string.Empty;
	}

	public virtual string GetEffectName()
	{
		if (StatusEffectType != 0)
		{
			return StatusEffectType.ToString().ToUpper();
		}
		return string.Empty;
	}

	/// <summary>
	/// Each builder method clears this first and turns it into a string before returning, so a
	/// returned result does not change on later calls.
	/// </summary>
	public static StringBuilder StringBuilder
	{
		get
		{
			if (_StringBuilder == null)
			{
				_StringBuilder = new StringBuilder();
			}
			return _StringBuilder;
		}
	}

	/// <summary>
	/// The override key wins. Otherwise, e.g., Radiation with active true gives
	/// "EFFECT_RADIATION_ACTIVE" and with active false "EFFECT_RADIATION".
	/// </summary>
	public virtual string GetEffectDescription(Targeting targeting, bool active)
	{
		if (InfoOverride != null && InfoOverride != string.Empty)
		{
			return StringExtension.Localise(InfoOverride);
		}
		if (StatusEffectType != 0)
		{
			string effectName = StatusEffectType.ToString().ToUpper();
			StringBuilder.Remove(0, StringBuilder.Length);
			StringBuilder.Append("EFFECT_");
			StringBuilder.Append(effectName);
			if (active)
			{
				StringBuilder.Append("_ACTIVE");
			}
			return StringExtension.Localise(StringBuilder.ToString());
		}
		return string.Empty;
	}

	/// <summary>
	/// The unit key comes from the charge type. Example: EndValue 3 and counter 1 give
	/// TURNS_REMAINING with 2 when active, or TURNS_DURATION with 3 when not. A counter of -1
	/// counts as 0, giving 3 remaining.
	/// </summary>
	public virtual string GetEffectDurationString(Targeting targeting, int evoLevel, int level, bool active)
	{
		Charge charge = GetComponent<Charge>();
		TurnCharge turnCharge = charge as TurnCharge;
		NotchCharge notchCharge = charge as NotchCharge;
		AttackedCharge attackedCharge = charge as AttackedCharge;
		if (turnCharge || notchCharge != null || attackedCharge != null)
		{
			int total = 0;
			int remaining = 0;
			string unit = string.Empty;
			if (turnCharge)
			{
				unit = "TURNS";
			}
			if (notchCharge != null)
			{
				unit = "NOTCHES";
			}
			if (attackedCharge != null)
			{
				unit = "ATTACKS";
			}
			string suffix = (active ? "_REMAINING" : "_DURATION");
			if (charge)
			{
				total = (int)charge.EndValue;
				float counterValue = charge.ChargeCounter.CurrentValue;
				if (counterValue < 0f)
				{
					counterValue = 0f;
				}
				remaining = (int)(charge.EndValue - counterValue);
			}
			StringBuilder.Remove(0, StringBuilder.Length);
			StringBuilder.Append(unit);
			StringBuilder.Append(suffix);
			if (active)
			{
				return string.Format(StringExtension.Localise(StringBuilder.ToString()), remaining);
			}
			return string.Format(StringExtension.Localise(StringBuilder.ToString()), total);
		}
		return string.Empty;
	}

	/// <summary>
	/// The description acts as a format string: the value fills {0} and the secondary value fills
	/// {1}, but only when the main value is non-empty. The duration is returned through the ref
	/// parameter.
	/// </summary>
	public string GetEffectInfo(Targeting targeting, ref string duration, int evoLevel, int level, bool active, bool ignore_buffs = false)
	{
		string effectDescription = GetEffectDescription(targeting, active);
		duration = GetEffectDurationString(targeting, evoLevel, level, active);
		string effectInfoValue = GetEffectInfoValue(evoLevel, level, ignore_buffs);
		string effectInfoSecondaryValue = GetEffectInfoSecondaryValue(evoLevel, level);
		if (effectDescription != string.Empty)
		{
			StringBuilder.Remove(0, StringBuilder.Length);
			if (effectInfoValue != string.Empty)
			{
				if (effectInfoSecondaryValue != string.Empty)
				{
					StringBuilder.AppendFormat(effectDescription, effectInfoValue, effectInfoSecondaryValue);
				}
				else
				{
					StringBuilder.AppendFormat(effectDescription, effectInfoValue);
				}
			}
			else
			{
				StringBuilder.Append(effectDescription);
			}
			return StringBuilder.ToString();
		}
		return string.Empty;
	}

	/// <summary>
	/// Default neutral weight for AI scoring; subclasses override it.
	/// </summary>
	public virtual float GetAIScore()
	{
		return 1f;
	}

	public void Terminate(EStatusEffectDestroyMode destroy_mode, string text_tag = "", AudioClip sound_effect = null)
	{
		Charge charge = GetComponent<Charge>();
		// FillCharge on an effect without a Charge changes nothing.
		if (destroy_mode == EStatusEffectDestroyMode.FillCharge && charge)
		{
			charge.AddCharge(charge.ChargeCounter.EndValue - charge.ChargeCounter.CurrentValue);
		}
		else if (destroy_mode == EStatusEffectDestroyMode.Remove)
		{
			// Object.Destroy takes effect at the end of the frame, so the parent lookup below
			// still works.
			OnFinished();
			Object.Destroy(base.gameObject);
		}
		if (text_tag != string.Empty)
		{
			Combatant parentCombatant = GetComponentInParent<Combatant>();
			if (parentCombatant)
			{
				CombatantLog.CreateFloater(Game.FloatyTextType.Generic, parentCombatant, StringExtension.Localise(text_tag));
			}
		}
		if (sound_effect)
		{
			Performer.PlaySound(sound_effect, Game.Instance.CentreMarker.transform.position);
		}
	}

	/// <summary>
	/// Terminates this effect for every terminate entry for the event that matches its status type.
	/// </summary>
	public virtual void OnEvent(EEffectEvent event_type)
	{
		List<CardManager.StatusEffectTerminateData.Item> statusEffectsToTerminate = SingletonConfig<CardManager>.Instance.GetStatusEffectsToTerminate(event_type);
		foreach (CardManager.StatusEffectTerminateData.Item item in statusEffectsToTerminate)
		{
			if (item.EffectType == StatusEffectType)
			{
				Terminate(item.DestroyMode, item.TextTag, item.SoundEffect);
			}
		}
	}
}
