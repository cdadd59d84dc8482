using AdvancedInspector;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Base for every card effect. Effects live on child objects of a combatant or card, so several
/// lookups here go through the parent transform.
/// </summary>
public abstract class CardEffectBase : EvolutionTarget
{
	public enum EEffectEvent
	{
		HealthDamageTaken = 0
	}

	public string title;

	[Inspect]
	[SerializeField]
	[FormerlySerializedAs("InfoOverride")]
	private string infoOverride;

	public bool DisplayTargetTypeInInfo;

	[HideInInspector]
	public CardSequencer Sequencer;

	protected Combatant _Owner;

	[HideInInspector]
	public ArchetypeAbility Ability;

	[FormerlySerializedAs("EffectIcon")]
	[JsonProperty("statusEffectType")]
	public Card.ECardEffect StatusEffectType;

	[Background("ValidateOnDemandStatusEffect")]
	public OnDemandGameObject onDemandStatusEffectPrefab;

	private GameObject statusEffectPrefab;

	[Inspect("HasStatusEffectPrefab")]
	public AttachmentPoint StatusEffectAttachment;

	[Inspect("HasStatusEffectPrefab")]
	[JsonProperty("statusEffectAttached")]
	public bool StatusEffectAttached;

	private ParticleSystemAutoDestroy StatusEffect;

	[JsonProperty]
	public bool permanent;

	protected bool applied;

	public bool UseCustomIdle;

	[Inspect("ShouldUseCustomIdle")]
	public string CustomIdle;

	public Material CustomMaterial;

	public static StringBuilder _StringBuilder;

	public string Title
	{
		get
		{
			// A null title throws here rather than falling through, so serialized data must leave
			// it as an empty string when unused.
			if (title != string.Empty)
			{
				return title.Localise();
			}
			// A value of 0 means no status type. Every key built below uses the upper-cased enum
			// name, e.g. EFFECT_<NAME>_INFO.
			if (StatusEffectType != 0)
			{
				return StringExtension.Localise("EFFECT_" + StatusEffectType.ToString().ToUpper() + "_INFO");
			}
			// Placeholder shown when neither a title nor a status type is set, so gaps stand out
			// in the UI.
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

	public string InfoOverride
	{
		get
		{
			// Only an empty override, not a null one, falls back to the ability name, and only
			// when the ability asks for it.
			if (infoOverride == string.Empty && (bool)Ability && Ability.overrideEffectInfo)
			{
				return Ability.abilityName;
			}
			return infoOverride;
		}
	}

	public Combatant Owner => _Owner;

	private Combatant AffectedCombatant { get; set; }

	public Card Card
	{
		get
		{
			if ((bool)Sequencer && Sequencer.Card)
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
		// Uses the serialized prefab first; with none set, the card manager supplies a default for
		// every effect type except floating text.
		OnDemandGameObject onDemandGameObject = onDemandStatusEffectPrefab;
		if (onDemandGameObject == null || onDemandGameObject.IsNull)
		{
			if (this as CreateFloatyText == null)
			{
				onDemandGameObject = SingletonConfig<CardManager>.Instance.GetStatusEffectPrefab(this);
			}
		}
		// The prefab is only resolved if the level loader has already registered its GUID;
		// otherwise statusEffectPrefab stays null and CreateStatusEffect does nothing.
		if ((bool)Singleton<AsyncLevelLoader>.Instance && onDemandGameObject != null && !onDemandGameObject.IsNull && 
			Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(onDemandGameObject.GUID))
		{
			OnDemandGameObject onDemandGameObject2 = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[onDemandGameObject.GUID] as OnDemandGameObject;
			if (onDemandGameObject2 != null)
			{
				statusEffectPrefab = onDemandGameObject2.GetReference();
			}
		}
	}

	public virtual void OnCreated(Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from)
	{
		_Owner = owner;
		Sequencer = sequencer;
	}

	public virtual void OnCardUsed()
	{
	}

	private bool HasStatusEffectPrefab()
	{
		if ((onDemandStatusEffectPrefab == null || onDemandStatusEffectPrefab.IsNull) && StatusEffectType == Card.ECardEffect.None)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Returns false to block this effect on the target. text_tag is only written when a resistance
	/// roll blocks it.
	/// </summary>
	public virtual bool IsValidTarget(GameObject target, ref string text_tag, Card card)
	{
		Charge component = GetComponent<Charge>();
		Combatant component2 = target.GetComponent<Combatant>();
		if ((bool)component2)
		{
			// Shield blocking applies only to attack or debuff cards aimed at a combatant of
			// another faction.
			if ((bool)card && (card.CardType == Card.ECardType.Attack || card.CardType == Card.ECardType.DeBuff) && (bool)Owner && component2.Faction != Owner.Faction)
			{
				bool flag = this as DealDamageBase != null;
				if ((component2.CurrentShield != null))
				{
					Tags component3 = card.GetComponent<Tags>();
					bool flag2 = false;
					if ((bool)component3)
					{
						// A card whose Tags hold the upper-cased Pierce name gets past a breakable
						// shield; an unbreakable shield blocks it anyway.
						if (component3.Names.Contains(Card.ECardDamageType.Pierce.ToString().ToUpper()))
						{
							flag2 = true;
						}
					}
					if (!flag2 || component2.CurrentShield.Unbreakable)
					{
						// With the shield not pierced, non-damage effects are always blocked.
						// Damage effects that carry a status type are blocked unless the card
						// manager lists that type as not blocked by shields.
						if (!flag)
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
			if ((bool)component2.CurrentShield)
			{
				Shield shield = this as Shield;
				// A shield from an ability does not replace a stronger current shield. For
				// example, 20 is refused against a shield at 30 health.
				if (shield != null && Ability != null && shield.BuffedValue < component2.CurrentShield.CurrentHealth)
				{
					return false;
				}
			}
			HealthComponent component4 = target.GetComponent<HealthComponent>();
			// Only Resurrect may target a combatant that is resurrecting.
			if ((bool)component4 && component4.Resurrecting && this as Resurrect == null)
			{
				return false;
			}
			// The roll repeats once per element of the target, so each extra element is another
			// chance to resist. Resistance is compared with a 0–100 roll, so a value of 100 or
			// more always resists and 0 or less never does.
			foreach (Card.ECardElement current in component2.Elements)
			{
				List<ModifyResistance> activeEffectsOfType = component2.GetActiveEffectsOfType<ModifyResistance>(exclude_permanent: true);
				int resistanceTo = ModifyResistance.GetResistanceTo(activeEffectsOfType, this);
				if (resistanceTo >= Random.value * 100f)
				{
					text_tag = string.Format(StringExtension.Localise("EFFECT_RESIST_ACTIVATE"), StringExtension.Localise($"EFFECT_{StatusEffectType.ToString().ToUpper()}_INFO"));
					return false;
				}
			}
			return true;
		}
		Card component5 = target.GetComponent<Card>();
		return true;
	}

	public virtual void Update()
	{
		// Each frame this decides whether the status visual shows. It is hidden while the host
		// disappears, and during another combatant's limit break.
		if (StatusEffect)
		{
			Combatant combatantPerformingLimitBreak = Game.Instance.GetCombatantPerformingLimitBreak();
			Combatant componentInParent = GetComponentInParent<Combatant>();
			if (componentInParent != null && componentInParent.Performer != null && componentInParent.Performer.Disappearing)
			{
				StatusEffect.gameObject.SetActive(value: false);
			}
			else if ((bool)combatantPerformingLimitBreak)
			{
				// The owner's own limit-break card keeps its visual. Shields of the opposing
				// faction also stay visible. Audio is removed before hiding so sounds do not
				// replay when the visual is shown again.
				if (combatantPerformingLimitBreak == Owner && (bool)Card && Card.LimitBreak)
				{
					StatusEffect.gameObject.SetActive(value: true);
				}
				else
				{
					Shield shield = this as Shield;
					bool flag = false;
					if ((bool)Owner && Owner.Faction == combatantPerformingLimitBreak.Faction)
					{
						flag = true;
					}
					if (shield == null || flag)
					{
						if (StatusEffect.gameObject.activeSelf)
						{
							AudioSource[] componentsInChildren = StatusEffect.GetComponentsInChildren<AudioSource>();
							foreach (AudioSource obj in componentsInChildren)
							{
								Object.Destroy(obj);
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
	/// A critical hit needs a health modifier or shield that can crit, plus a perked-up
	/// PerkActivator on the card that controls it. Card must not be null here.
	/// </summary>
	public void DoCritEffect(Combatant combatant)
	{
		HealthModifier healthModifier = this as HealthModifier;
		Shield shield = this as Shield;
		bool flag = false;
		PerkActivator[] components = Card.GetComponents<PerkActivator>();
		for (int i = 0; i < components.Length; i++)
		{
			if ((bool)healthModifier && components[i].ControlsPerk(healthModifier) && components[i].PerkedUp && healthModifier.CanCritical)
			{
				flag = true;
			}
			if ((bool)shield && components[i].ControlsPerk(shield) && components[i].PerkedUp && shield.CanCritical)
			{
				flag = true;
			}
		}
		if (flag)
		{
			CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, StringExtension.Localise("EFFECT_CRITICALHIT_ACTIVATE"));
			if ((bool)Owner)
			{
				ReactableEvent ev = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnStatusEffect, Card.ECardEffect.CriticalHit, Owner, combatant);
				Owner.InformOfReactableEvent(ev);
				if ((bool)combatant)
				{
					combatant.InformOfReactableEvent(ev);
				}
			}
			// The critical-hit VFX comes from the fixed slot 15 of StatusEffectVFX. Only the first
			// standard effect is used, and only if its GUID is already loaded.
			List<CardManager.PerkEffect> effects = SingletonConfig<CardManager>.Instance.StatusEffectVFX[15].effects;
			if (effects != null && effects.Count > 0 && effects[0].standardEffect != null && !effects[0].standardEffect.IsNull && Singleton<AsyncLevelLoader>.Instance.OnDemandReferences.ContainsKey(effects[0].standardEffect.GUID))
			{
				OnDemandGameObject onDemandGameObject = Singleton<AsyncLevelLoader>.Instance.OnDemandReferences[effects[0].standardEffect.GUID] as OnDemandGameObject;
				if (onDemandGameObject != null)
				{
					GameObject reference = onDemandGameObject.GetReference();
					GameObject gameObject = Object.Instantiate(reference);
					gameObject.transform.position = combatant.Performer.Slot.transform.position;
					gameObject.transform.rotation = combatant.Performer.Slot.transform.rotation;
					gameObject.transform.SetParent(combatant.Performer.Slot.transform, worldPositionStays: true);
				}
			}
		}
	}

	/// <summary>
	/// Order matters here: the charge is notified first, then visuals and events, then charge
	/// counters are reset, then clashing effects are ended.
	/// </summary>
	public virtual void OnApply(GameObject target)
	{
		applied = true;
		// Defaults to the effect's parent combatant. When the target is a card with a button, the
		// card's owner is used instead.
		Combatant combatant = base.transform.parent.GetComponent<Combatant>();
		Charge component = GetComponent<Charge>();
		if ((bool)component)
		{
			component.OnApply(Owner, target, this);
		}
		Card component2 = target.GetComponent<Card>();
		if ((bool)component2 && (bool)component2.CardButton)
		{
			combatant = component2.Owner;
			CardTargeting component3 = GetComponent<CardTargeting>();
			// DeckEffectorParticles of "None" or empty falls back to the Haste/Slow particles of a
			// speed warp. OnFinished shuts down whichever of these was chosen.
			if ((bool)component3 && component3.DeckEffectorParticles != string.Empty && component3.DeckEffectorParticles != "None")
			{
				component2.CardButton.CreateParticleEffect(component3.DeckEffectorParticles);
			}
			else
			{
				CardSpeedWarp cardSpeedWarp = this as CardSpeedWarp;
				if ((bool)cardSpeedWarp)
				{
					if (cardSpeedWarp.SpeedUp)
					{
						component2.CardButton.CreateParticleEffect("Haste");
					}
					else
					{
						component2.CardButton.CreateParticleEffect("Slow");
					}
				}
			}
		}
		if ((bool)combatant && (bool)combatant.Performer)
		{
			if ((bool)combatant.UI && StatusEffectType != 0)
			{
				combatant.UI.StatusEffectsChanged = true;
			}
			FlurryCharge component4 = GetComponent<FlurryCharge>();
			// Flurry charges skip the crit effect and status visual at this point.
			if ((bool)Card && component4 == null)
			{
				DoCritEffect(combatant);
			}
			if (component4 == null)
			{
				CreateStatusEffect(combatant);
			}
			if ((bool)Owner && StatusEffectType != 0)
			{
				ReactableEvent ev = new ReactableEvent(ArchetypeAbilityApplyEffects.ECondition.OnStatusEffect, StatusEffectType, Owner, combatant);
				Owner.InformOfReactableEvent(ev);
				if ((bool)combatant)
				{
					combatant.InformOfReactableEvent(ev);
				}
			}
		}
		TurnCharge component5 = GetComponent<TurnCharge>();
		if ((bool)component5 && (bool)Sequencer)
		{
			switch (component5.WhichCombatant)
			{
			case TurnCharge.EWhichCombatant.Caster:
				component5.ChargeCombatant = Sequencer.Card.Owner;
				// Setting -1 makes the first following tick bring the counter to 0, so the turn
				// being applied in does not count. This is inferred from how duration display
				// clamps negatives to 0.
				component5.ChargeCounter.CurrentValue = -1f;
				break;
			case TurnCharge.EWhichCombatant.Target:
				component5.ChargeCombatant = combatant;
				// When targeting a combatant whose card is waiting to finish, the counter is left
				// as is, and so is a DestroyCard's.
				if (this as DestroyCard == null && combatant != null && combatant.CardInPlay != null && combatant.CardInPlay.CurrentState != Card.ECardState.WaitingToFinish)
				{
					component5.ChargeCounter.CurrentValue = -1f;
				}
				break;
			}
		}
		NotchCharge component6 = GetComponent<NotchCharge>();
		if ((bool)component6)
		{
			// Notch counters on non-limit-break cards, or from ApplyEffects abilities, also start
			// at -1.
			if ((bool)Card && !Card.LimitBreak)
			{
				component6.ChargeCounter.CurrentValue = -1f;
			}
			else if ((bool)Ability && (bool)Ability.performerPrefab && Ability.performerPrefab as ArchetypeAbilityApplyEffects != null)
			{
				component6.ChargeCounter.CurrentValue = -1f;
			}
		}
		FlurryCharge component7 = GetComponent<FlurryCharge>();
		if ((bool)component7)
		{
			component7.CalculateHits(this, target);
		}
		List<CardManager.StatusEffectTerminateData.Item> effectsToTerminate = GetEffectsToTerminate();
		// Everything below handles combatant targets only; card targets return here.
		AffectedCombatant = target.GetComponent<Combatant>();
		if (!AffectedCombatant)
		{
			return;
		}
		List<CardEffectBase> list = new List<CardEffectBase>();
		RadiationSickness radiationSickness = null;
		List<CardEffectBase> activeEffectsOfType = AffectedCombatant.GetActiveEffectsOfType<CardEffectBase>(exclude_permanent: false);
		foreach (CardEffectBase active_effect2 in activeEffectsOfType)
		{
			// Effects from abilities are only compared when they share this effect's Id. Effects
			// not from abilities are always checked.
			if ((bool)active_effect2.Ability && Id != active_effect2.Id)
			{
				continue;
			}
			// Clashing types come from the card manager's terminate table. FillCharge ends an
			// effect by completing its charge, and Remove destroys it.
			CardManager.StatusEffectTerminateData.Item item = effectsToTerminate.Find((CardManager.StatusEffectTerminateData.Item x) => x.EffectType == active_effect2.StatusEffectType);
			if (item != null)
			{
				Charge component8 = active_effect2.GetComponent<Charge>();
				if (item.DestroyMode == EStatusEffectDestroyMode.FillCharge && (bool)component8)
				{
					component8.AddCharge(component8.ChargeCounter.EndValue - component8.ChargeCounter.CurrentValue);
				}
				else if (item.DestroyMode == EStatusEffectDestroyMode.Remove)
				{
					list.Add(active_effect2);
				}
				if (item.TextTag != string.Empty)
				{
					CombatantLog.CreateFloater(Game.FloatyTextType.Generic, AffectedCombatant, StringExtension.Localise(item.TextTag));
				}
				if ((bool)item.SoundEffect)
				{
					Performer.PlaySound(item.SoundEffect, Game.Instance.CentreMarker.transform.position);
				}
			}
			// A new Radiation effect stacks into an existing RadiationSickness: it raises that
			// sickness one level, then removes itself.
			if (StatusEffectType == Card.ECardEffect.Radiation)
			{
				RadiationSickness foundSickness = active_effect2.GetComponent<RadiationSickness>();
				if (foundSickness != null)
				{
					radiationSickness = foundSickness;
					radiationSickness.ComputeLevelValues(0, radiationSickness.Level + 1);
					list.Add(this);
				}
			}
		}
		// On the first Radiation, a RadiationSickness is created beside this effect. It is tied to
		// this effect's lifetime by DestroyOnGODestroyed.
		if (StatusEffectType == Card.ECardEffect.Radiation && radiationSickness == null)
		{
			GameObject gameObject = new GameObject();
			gameObject.transform.SetParent(base.transform.parent);
			gameObject.name = "RadiationSickness";
			DestroyOnGODestroyed destroyOnGODestroyed = gameObject.AddComponent<DestroyOnGODestroyed>();
			destroyOnGODestroyed.Target = base.gameObject;
			radiationSickness = gameObject.AddComponent<RadiationSickness>();
			radiationSickness.LevelUpData = new LevelUpDataWithBaseIntValue();
			radiationSickness.LevelUpData.levelUpData = new LevelUpData("Radiation");
			radiationSickness.OnCreated(Owner, Sequencer, null);
			radiationSickness.OnApply(target);
		}
		// Removal is deferred until after the loop so the active-effect list is not changed while
		// it is iterated.
		foreach (CardEffectBase item2 in list)
		{
			item2.OnFinished();
			Object.Destroy(item2.gameObject);
		}
	}

	public void CreateStatusEffect(Combatant combatant)
	{
		// Only one visual is made per effect. Nothing happens if the prefab never resolved in
		// Awake.
		if (StatusEffect != null || statusEffectPrefab == null)
		{
			return;
		}
		if (StatusEffectType != 0 && !SingletonConfig<CardManager>.Instance.HideActivationText.Contains(StatusEffectType))
		{
			CombatantLog.CreateFloater(Game.FloatyTextType.Generic, combatant, StringExtension.Localise($"EFFECT_{StatusEffectType.ToString().ToUpper()}_ACTIVATE"));
		}
		GameObject gameObject = Object.Instantiate(statusEffectPrefab);
		if ((bool)gameObject)
		{
			// Passive-buff abilities spawn their visual without its audio.
			if ((bool)Ability && Ability.performerPrefab as ArchetypeAbilityPassiveBuff != null)
			{
				AudioSource[] components = gameObject.GetComponents<AudioSource>();
				for (int i = 0; i < components.Length; i++)
				{
					Object.Destroy(components[i]);
				}
			}
			StatusEffect = gameObject.GetComponent<ParticleSystemAutoDestroy>();
			if (StatusEffect == null)
			{
				StatusEffect = gameObject.AddComponent<ParticleSystemAutoDestroy>();
			}
			if ((bool)StatusEffect)
			{
				Transform transform = combatant.Performer.GetAttachment(StatusEffectAttachment);
				if (transform == null)
				{
					transform = combatant.Performer.Slot.transform;
				}
				if (StatusEffectAttached)
				{
					StatusEffect.transform.SetParent(transform, worldPositionStays: false);
					StatusEffect.transform.localPosition = Vector3.zero;
					StatusEffect.transform.localRotation = Quaternion.identity;
					// At ArenaCentre the visual is reparented to the slot but keeps the world pose
					// it got from the attachment.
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
					StatusEffect.transform.position = transform.position;
					StatusEffect.transform.rotation = transform.rotation;
					StatusEffect.transform.SetParent(combatant.Performer.Slot.transform, worldPositionStays: true);
				}
				Charge component2 = GetComponent<Charge>();
				Shield shield = this as Shield;
				// Only charged effects and shields keep a handle on their visual. Others are left
				// to run out by themselves, and Update and OnFinished no longer touch them.
				if (component2 == null && shield == null)
				{
					StatusEffect = null;
				}
			}
		}
	}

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

	public virtual bool IsFinished()
	{
		return true;
	}

	/// <summary>
	/// Detached effects do nothing. The sequencer is told, if there is one; otherwise the enclosing
	/// EffectTarget is.
	/// </summary>
	public virtual void OnFinished()
	{
		if (base.transform.parent == null)
		{
			return;
		}
		Combatant component = base.transform.parent.GetComponent<Combatant>();
		if ((bool)component && (bool)component.UI && StatusEffectType != 0)
		{
			component.UI.StatusEffectsChanged = true;
		}
		if ((bool)Sequencer)
		{
			Sequencer.OnEffectFinished(this);
		}
		else
		{
			EffectTarget componentInParent = GetComponentInParent<EffectTarget>();
			if ((bool)componentInParent)
			{
				componentInParent.OnEffectRemoved(this);
			}
		}
		if ((bool)StatusEffect)
		{
			StatusEffect.ShutDown();
		}
		CardTargeting component2 = GetComponent<CardTargeting>();
		Card componentInParent2 = GetComponentInParent<Card>();
		if (!component2 || component2.DeckEffectorParticles == null || !componentInParent2 || !componentInParent2.CardButton)
		{
			return;
		}
		if ((bool)component2 && component2.DeckEffectorParticles != string.Empty && component2.DeckEffectorParticles != "None")
		{
			componentInParent2.CardButton.ShutdownParticleEffect(component2.DeckEffectorParticles, immediate: false);
			return;
		}
		CardSpeedWarp cardSpeedWarp = this as CardSpeedWarp;
		if ((bool)cardSpeedWarp)
		{
			if (cardSpeedWarp.SpeedUp)
			{
				componentInParent2.CardButton.ShutdownParticleEffect("Haste", immediate: false);
			}
			else
			{
				componentInParent2.CardButton.ShutdownParticleEffect("Slow", immediate: false);
			}
		}
	}

	public void ShutdownParticles()
	{
		if ((bool)StatusEffect)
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
	/// One shared builder serves all effects. Each user clears it first, and its contents are only
	/// valid until the next call.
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

	public virtual string GetEffectDescription(Targeting targeting, bool active)
	{
		if (InfoOverride != null && InfoOverride != string.Empty)
		{
			return StringExtension.Localise(InfoOverride);
		}
		if (StatusEffectType != 0)
		{
			string text = StatusEffectType.ToString().ToUpper();
			StringBuilder.Remove(0, StringBuilder.Length);
			StringBuilder.Append("EFFECT_");
			StringBuilder.Append(text);
			if (active)
			{
				StringBuilder.Append("_ACTIVE");
			}
			return StringExtension.Localise(StringBuilder.ToString());
		}
		return string.Empty;
	}

	public virtual string GetEffectDurationString(Targeting targeting, int evoLevel, int level, bool active)
	{
		Charge component = GetComponent<Charge>();
		TurnCharge turnCharge = component as TurnCharge;
		NotchCharge notchCharge = component as NotchCharge;
		AttackedCharge attackedCharge = component as AttackedCharge;
		if ((bool)turnCharge || notchCharge != null || attackedCharge != null)
		{
			int num = 0;
			int num2 = 0;
			string text = string.Empty;
			if ((bool)turnCharge)
			{
				text = "TURNS";
			}
			if (notchCharge != null)
			{
				text = "NOTCHES";
			}
			if (attackedCharge != null)
			{
				text = "ATTACKS";
			}
			string text2 = (active ? "_REMAINING" : "_DURATION");
			if ((bool)component)
			{
				// Shows the total for an inactive effect and the remainder for an active one. A -1
				// counter counts as 0, e.g. EndValue 3 with counter -1 shows 3 remaining.
				num = (int)component.EndValue;
				float num3 = component.ChargeCounter.CurrentValue;
				if (num3 < 0f)
				{
					num3 = 0f;
				}
				num2 = (int)(component.EndValue - num3);
			}
			StringBuilder.Remove(0, StringBuilder.Length);
			StringBuilder.Append(text);
			StringBuilder.Append(text2);
			if (active)
			{
				return string.Format(StringExtension.Localise(StringBuilder.ToString()), num2);
			}
			return string.Format(StringExtension.Localise(StringBuilder.ToString()), num);
		}
		return string.Empty;
	}

	public string GetEffectInfo(Targeting targeting, ref string duration, int evoLevel, int level, bool active, bool ignore_buffs = false)
	{
		string effectDescription = GetEffectDescription(targeting, active);
		duration = GetEffectDurationString(targeting, evoLevel, level, active);
		string effectInfoValue = GetEffectInfoValue(evoLevel, level, ignore_buffs);
		string effectInfoSecondaryValue = GetEffectInfoSecondaryValue(evoLevel, level);
		// The description acts as a format string: {0} takes the value and {1} the secondary
		// value.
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

	public virtual float GetAIScore()
	{
		return 1f;
	}

	/// <summary>
	/// The floating text and sound play even after Remove has destroyed the object. Destroy is
	/// deferred to the end of the frame.
	/// </summary>
	public void Terminate(EStatusEffectDestroyMode destroy_mode, string text_tag = "", AudioClip sound_effect = null)
	{
		Charge component = GetComponent<Charge>();
		if (destroy_mode == EStatusEffectDestroyMode.FillCharge && (bool)component)
		{
			component.AddCharge(component.ChargeCounter.EndValue - component.ChargeCounter.CurrentValue);
		}
		else if (destroy_mode == EStatusEffectDestroyMode.Remove)
		{
			OnFinished();
			Object.Destroy(base.gameObject);
		}
		if (text_tag != string.Empty)
		{
			Combatant componentInParent = GetComponentInParent<Combatant>();
			if ((bool)componentInParent)
			{
				CombatantLog.CreateFloater(Game.FloatyTextType.Generic, componentInParent, StringExtension.Localise(text_tag));
			}
		}
		if ((bool)sound_effect)
		{
			Performer.PlaySound(sound_effect, Game.Instance.CentreMarker.transform.position);
		}
	}

	public virtual void OnEvent(EEffectEvent event_type)
	{
		// Ends this effect if the terminate table lists its type for the event.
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
