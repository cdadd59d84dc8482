/*
 * Runs a card's play as a list of sequence elements that fire when a matching trigger arrives:
 * card triggers (cast, charged, and others), named action events, or a finished effect. Any
 * element queued during a pass waits in NewSequencerElements and is appended afterwards by
 * AddNewElements, because adding to a List while a foreach walks it throws. ApplyEffectToTargets
 * filters the targets, attaches the effect (plus one clone per extra target) under each target,
 * and records every attached object in SpawnedEffects. Update uses that list to finish the card:
 * it calls OnActionFinished once the action is idle, and destroys this GameObject in
 * WaitingToFinish once no spawned effect survives.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[DisallowMultipleComponent]
public class CardSequencer : MonoBehaviour, IDataChanged
{
	public enum TriggerType
	{
		OnCast,
		OnCharged,
		ActionEvent,
		EffectFinished,
		OnOwnerDeath,
		OnPerk
	}

	/// <summary>
	/// Elements are scanned in list order on every trigger, so an earlier element always fires
	/// before a later one for the same trigger.
	/// </summary>
	public List<CardSequenceElement> Sequencer;

	/// <summary>
	/// Staging list for elements created while Sequencer is being iterated. Awake recreates it, and
	/// each trigger method drains it at its end.
	/// </summary>
	public List<CardSequenceElement> NewSequencerElements;

	private Card _Card;

	private ActionBase _Action;

	/// <summary>
	/// Effect objects attached to targets by AttachEffectToTarget. Update prunes destroyed entries,
	/// and an empty list lets a WaitingToFinish card destroy itself.
	/// </summary>
	private List<GameObject> SpawnedEffects = new List<GameObject>();

	public event GenericEventHandler OnDataChanged;

	public void DataChanged()
	{
	}

	public Card Card
	{
		get
		{
			return _Card;
		}
	}

	public ActionBase Action
	{
		get
		{
			return _Action;
		}
	}

	/// <summary>
	/// Returns the live list, so anything a caller adds or removes changes the finish check in
	/// Update.
	/// </summary>
	public List<GameObject> GetSpawnedEffects()
	{
		return SpawnedEffects;
	}

	/// <summary>
	/// Card and Action are cached from sibling components here, so they read null for any code that
	/// runs before Awake.
	/// </summary>
	protected void Awake()
	{
		_Card = GetComponent<Card>();
		_Action = GetComponent<ActionBase>();
		NewSequencerElements = new List<CardSequenceElement>();
		foreach (CardSequenceElement element in Sequencer)
		{
			element.Init();
		}
		ValidateFollowOnEffects();
	}

	/// <summary>
	/// These are editor-time consistency checks and do not change play. Each element gets this
	/// sequencer as its Engine. An error is logged for an ActionEvent element whose event name is
	/// absent from the ActionBase's accepted outputs; with no ActionBase that list is empty, so
	/// every such element logs. Errors are also logged for null TargetEffects entries and for
	/// duplicate sequencers on the object.
	/// </summary>
	private void OnValidate()
	{
		for (int i = 0; i < Sequencer.Count; i++)
		{
			if (Sequencer[i] != null && Sequencer[i].Engine == null)
			{
				Sequencer[i].Engine = this;
			}
			if (Sequencer[i].WhenToTrigger == TriggerType.ActionEvent)
			{
				List<string> acceptedOutputEvents = new List<string>();
				ActionBase actionBase = GetComponent<ActionBase>();
				if (actionBase != null)
				{
					actionBase.GetAcceptedOutputEvents(ref acceptedOutputEvents);
				}
				if (!acceptedOutputEvents.Contains(Sequencer[i].SourceActionEvent))
				{
					Debug.LogError("Card Sequencer is expecting and event called \"" + Sequencer[i].SourceActionEvent + "\" but the card doesnt have one : " + this);
				}
			}
			foreach (Targeting targetEffect in Sequencer[i].TargetEffects)
			{
				if (targetEffect == null)
				{
					Debug.LogError("Card Sequencer has a null entry in TargetEffects " + this);
				}
			}
		}
		CardSequencer[] sequencers = GetComponents<CardSequencer>();
		if (sequencers.Length > 1)
		{
			Debug.LogError("Card " + base.gameObject.name + " has more than one card sequencer");
		}
		ValidateFollowOnEffects();
	}

	private void OnDestroy()
	{
		// Removes the targeting highlights that OnCardPlayed created on target cards. Ally
		// targeting uses "TargetedFriendly" and any other faction uses "Targeted". Targetings with
		// no cached list and target objects without a Card or CardButton are skipped.
		List<CardTargeting> effectsToCast = Card.GetEffectsToCast<CardTargeting>();
		foreach (CardTargeting cardTargeting in effectsToCast)
		{
			if (!cardTargeting)
			{
				continue;
			}
			List<GameObject> cachedTargets = cardTargeting.GetCachedTargets();
			if (cachedTargets == null)
			{
				continue;
			}
			foreach (GameObject target in cachedTargets)
			{
				if (target == null)
				{
					continue;
				}
				Card targetCard = target.GetComponent<Card>();
				if (!targetCard || !targetCard.CardButton)
				{
					continue;
				}
				if (cardTargeting.TargetFaction == Targeting.ETargetFaction.Ally)
				{
					targetCard.CardButton.ShutdownParticleEffect("TargetedFriendly", true);
				}
				else
				{
					targetCard.CardButton.ShutdownParticleEffect("Targeted", true);
				}
			}
		}
	}

	private void ValidateFollowOnEffects()
	{
	}

	/// <summary>
	/// When an Action exists, OnCast fires BeginCharging. OnCharged first checks for dodges,
	/// refreshes buffs, locks in percentage damage and heal values, and strips the card's active
	/// effects, and only then fires PerformAction. Every element whose WhenToTrigger matches then
	/// fires in order. Elements queued during this pass are appended at the end, so they cannot
	/// fire until the next trigger arrives.
	/// </summary>
	public void FireCardTrigger(TriggerType trigger_type)
	{
		if (Action)
		{
			switch (trigger_type)
			{
			case TriggerType.OnCast:
				Action.FireEvent("BeginCharging");
				break;
			case TriggerType.OnCharged:
				CheckForTargetsDodging();
				Card.UpdateBuffs();
				// The lock comes after UpdateBuffs, so the fixed values include the refreshed
				// buffs. Passing true makes inactive children count as well.
				DealBaseDamagePercentage[] percentageDamages = Card.GetComponentsInChildren<DealBaseDamagePercentage>(true);
				foreach (DealBaseDamagePercentage dealBaseDamagePercentage in percentageDamages)
				{
					dealBaseDamagePercentage.LockInCachedValue();
				}
				HealBasePercentage[] percentageHeals = Card.GetComponentsInChildren<HealBasePercentage>(true);
				foreach (HealBasePercentage healBasePercentage in percentageHeals)
				{
					healBasePercentage.LockInCachedValue();
				}
				if (Card)
				{
					// OnEffectRemoved is called before Destroy. Unity defers Destroy to the end of
					// the frame, so the effect object still exists during that notification.
					List<CardEffectBase> activeEffectsOfType = Card.GetActiveEffectsOfType<CardEffectBase>(false);
					foreach (CardEffectBase activeEffect in activeEffectsOfType)
					{
						Card.OnEffectRemoved(activeEffect);
						UnityEngine.Object.Destroy(activeEffect.gameObject);
					}
				}
				Action.FireEvent("PerformAction");
				break;
			}
		}
		foreach (CardSequenceElement element in Sequencer)
		{
			if (element.WhenToTrigger == trigger_type)
			{
				element.Fire();
				if (trigger_type == TriggerType.OnCharged || trigger_type == TriggerType.OnCast)
				{
					CheckForTargetsDodging();
				}
			}
		}
		AddNewElements();
	}

	/// <summary>
	/// The event name must equal SourceActionEvent exactly. Unmatched names fire nothing but still
	/// merge any queued elements.
	/// </summary>
	public void FireActionTrigger(string trigger_name)
	{
		foreach (CardSequenceElement element in Sequencer)
		{
			if (element.WhenToTrigger == TriggerType.ActionEvent && element.SourceActionEvent == trigger_name)
			{
				element.Fire();
			}
		}
		AddNewElements();
	}

	/// <summary>
	/// An element matches when its SourceEffect lives on the same GameObject as the finished
	/// effect. The parent EffectTarget, if any, is told first, then matching elements fire.
	/// Removing the object from SpawnedEffects does nothing if it was never added.
	/// </summary>
	public void OnEffectFinished(CardEffectBase effect)
	{
		EffectTarget effectTarget = effect.GetComponentInParent<EffectTarget>();
		if (effectTarget)
		{
			effectTarget.OnEffectRemoved(effect);
		}
		foreach (CardSequenceElement element in Sequencer)
		{
			if (element.WhenToTrigger == TriggerType.EffectFinished && element.SourceEffect != null && element.SourceEffect.gameObject == effect.gameObject)
			{
				element.Fire();
			}
		}
		AddNewElements();
		SpawnedEffects.Remove(effect.gameObject);
	}

	private void AddNewElements()
	{
		foreach (CardSequenceElement newSequencerElement in NewSequencerElements)
		{
			Sequencer.Add(newSequencerElement);
		}
		NewSequencerElements.Clear();
	}

	/// <summary>
	/// Returns true when there is no Action or its CurrentState is 0. Any other state counts as
	/// still running.
	/// </summary>
	public bool IsActionFinished()
	{
		bool result = true;
		if (Action && Action.CurrentState != 0)
		{
			result = false;
		}
		return result;
	}

	private void Update()
	{
		// The loop runs backwards so RemoveAt does not shift entries that are still unvisited. A
		// destroyed Unity object compares equal to null, so destroyed effects are pruned here.
		for (int i = SpawnedEffects.Count - 1; i >= 0; i--)
		{
			GameObject spawnedEffect = SpawnedEffects[i];
			if (spawnedEffect == null)
			{
				SpawnedEffects.RemoveAt(i);
			}
		}
		if (Card)
		{
			if (Card.CurrentState == Card.ECardState.PerformingAction && IsActionFinished())
			{
				Card.OnActionFinished();
			}
			if (Card.CurrentState == Card.ECardState.WaitingToFinish && SpawnedEffects.Count == 0)
			{
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}
	}

	/// <summary>
	/// Returns false in three cases: an inactive TalentLevelUp on the effect names this effect's
	/// Id, an inactive TalentLevelUp names its Charge's Id, or the effect carries a Perk controlled
	/// by a PerkActivator on this sequencer's object that is not perked up. The activators come
	/// from this object, not from the effect. For example, a Perk effect checked against two
	/// activators, where the first controls it and is not perked up, is rejected at once.
	/// </summary>
	private bool DoPerksAndTalentsAllowToApply(GameObject effect, ref List<string> perked_texts)
	{
		CardEffectBase cardEffect = effect.GetComponent<CardEffectBase>();
		Charge charge = effect.GetComponent<Charge>();
		TalentLevelUp[] talentLevelUps = effect.GetComponents<TalentLevelUp>();
		for (int i = 0; i < talentLevelUps.Length; i++)
		{
			if (!talentLevelUps[i].IsActive)
			{
				if (talentLevelUps[i].effectToLevelUp && talentLevelUps[i].effectToLevelUp.Id == cardEffect.Id)
				{
					return false;
				}
				if (talentLevelUps[i].chargeToLevelUp && charge && talentLevelUps[i].chargeToLevelUp.Id == charge.Id)
				{
					return false;
				}
			}
		}
		PerkActivator[] perkActivators = GetComponents<PerkActivator>();
		foreach (PerkActivator perkActivator in perkActivators)
		{
			bool perkedUp = false;
			Perk perk = effect.GetComponent<Perk>();
			IPerkable perkable = cardEffect == null ? null : (cardEffect as IPerkable);
			if (perk != null)
			{
				if (perkActivator.ControlsPerk(perk))
				{
					if (!perkActivator.PerkedUp)
					{
						return false;
					}
					perkedUp = true;
				}
			}
			else if (perkable != null && perkActivator.PerkedUp && perkActivator.ControlsPerk(perkable))
			{
				perkedUp = true;
			}
			if (perkedUp && perkActivator && perkActivator.PerkedUp)
			{
			}
		}
		return true;
	}

	/// <summary>
	/// Targets are read from the effect's Targeting, and CardTargeting highlights are shut off. If
	/// the ActivationCondition requires AllTargets and any target fails it, every target is
	/// dropped. The rest are then filtered per target. For example, with targets [A, null, B],
	/// where B is dodging and there is no FlurryCharge, null is removed, B receives HitTaken and a
	/// MISS floater, and A alone receives the original effect with no clones.
	/// </summary>
	public void ApplyEffectToTargets(GameObject effect)
	{
		List<string> perked_texts = new List<string>();
		if (!DoPerksAndTalentsAllowToApply(effect, ref perked_texts))
		{
			return;
		}
		CardEffectBase cardEffect = effect.GetComponent<CardEffectBase>();
		Targeting targeting = effect.GetComponent<Targeting>();
		List<GameObject> targets = new List<GameObject>();
		if (targeting)
		{
			targets = targeting.GetTargets();
			CardTargeting cardTargeting = targeting as CardTargeting;
			if (cardTargeting)
			{
				foreach (GameObject target in targets)
				{
					if (target == null)
					{
						continue;
					}
					Card targetCard = target.GetComponent<Card>();
					if (targetCard && targetCard.CardButton)
					{
						if (cardTargeting.TargetFaction == Targeting.ETargetFaction.Ally)
						{
							targetCard.CardButton.ShutdownParticleEffect("TargetedFriendly", false);
						}
						else
						{
							targetCard.CardButton.ShutdownParticleEffect("Targeted", false);
						}
					}
				}
			}
		}
		ActivationCondition activation_condition = effect.GetComponent<ActivationCondition>();
		if (activation_condition && activation_condition.AllTargets)
		{
			bool allTargetsValid = true;
			foreach (GameObject target in targets)
			{
				string res = string.Empty;
				if (!activation_condition.IsValidTarget(target, ref res, Card))
				{
					allTargetsValid = false;
				}
			}
			if (!allTargetsValid)
			{
				targets.Clear();
			}
		}
		CardEffectBase[] card_effects = effect.GetComponents<CardEffectBase>();
		bool play_missed_sound = false;
		// A target is removed when it is null, fails the activation condition, or is rejected by
		// any CardEffectBase on the effect. A non-empty rejection reason is shown as a floater. A
		// dodging target is also removed, unless the effect has a FlurryCharge.
		targets.RemoveAll((GameObject x) =>
		{
			if (x == null)
			{
				return true;
			}
			Combatant targetCombatant = x.GetComponent<Combatant>();
			Card targetCard = x.GetComponent<Card>();
			if (activation_condition)
			{
				string res = string.Empty;
				if (!activation_condition.IsValidTarget(x, ref res, Card))
				{
					return true;
				}
			}
			foreach (CardEffectBase cardEffectBase in card_effects)
			{
				string res = string.Empty;
				if (!cardEffectBase.IsValidTarget(x, ref res, Card))
				{
					if (targetCombatant && res != string.Empty)
					{
						CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, targetCombatant, res.Localise());
					}
					return true;
				}
			}
			if (targetCombatant && targetCombatant.Dodging || (targetCard && targetCard.Owner.Dodging))
			{
				FlurryCharge flurryCharge = effect.GetComponent<FlurryCharge>();
				if (flurryCharge == null)
				{
					if (targetCombatant)
					{
						targetCombatant.SendMessageToActiveEffects("HitTaken");
						CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, targetCombatant, "HUD_MISS".Localise());
					}
					// The miss sound is skipped when the owner's weapon projectile has impact
					// sounds at Effects[2]. Otherwise a flag is set, so one sound plays after
					// filtering however many targets missed.
					bool useMissSound = true;
					if (Card && Card.Owner)
					{
						GameObject weapon = Card.Owner.GetWeapon(Card.onDemandWeaponPrefab.GetReference());
						if (weapon)
						{
							ParticleProjectile weaponProjectile = weapon.GetComponent<ParticleProjectile>();
							if (weaponProjectile && weaponProjectile.Effects.Length > 2 && weaponProjectile.Effects[2].ImpactSoundEffects != null && weaponProjectile.Effects[2].ImpactSoundEffects.Count > 0)
							{
								useMissSound = false;
							}
						}
					}
					if (useMissSound)
					{
						play_missed_sound = true;
					}
					return true;
				}
			}
			return false;
		});
		if (play_missed_sound)
		{
			Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.ATTACK_MISSED);
		}
		// With no surviving target, the effect object is destroyed and nothing is attached.
		if (targets.Count == 0)
		{
			UnityEngine.Object.Destroy(effect);
			return;
		}
		// The original object goes to the first target, and each further target gets an
		// Instantiate clone. Each clone is registered with every activator that controls the
		// original perkable, gets OnCreated with the original as its source, and then receives its
		// lifetime link by index. The original is linked last, at index 0.
		ApplyEffectToTarget(effect, targets[0], effect);
		for (int targetIndex = 1; targetIndex < targets.Count; targetIndex++)
		{
			GameObject effectCopy = UnityEngine.Object.Instantiate(effect);
			CardEffectBase cardEffectCopy = effectCopy.GetComponent<CardEffectBase>();
			IPerkable perkable = cardEffect as IPerkable;
			IPerkable perkableCopy = cardEffectCopy as IPerkable;
			if (perkable != null && cardEffect.Card)
			{
				PerkActivator[] perkActivators = cardEffect.Card.GetComponents<PerkActivator>();
				for (int i = 0; i < perkActivators.Length; i++)
				{
					if (perkActivators[i].ControlsPerk(perkable))
					{
						perkActivators[i].AddPerk(perkableCopy);
					}
				}
			}
			if (cardEffect && cardEffectCopy)
			{
				cardEffectCopy.OnCreated(cardEffect.Owner, cardEffect.Sequencer, cardEffect);
			}
			ApplyEffectToTarget(effectCopy, targets[targetIndex], effect);
			LinkLifetimes(effectCopy, targetIndex);
		}
		LinkLifetimes(effect, 0);
		// Every perked text is shown as a floater on each Combatant target.
		foreach (string perkedText in perked_texts)
		{
			foreach (GameObject target in targets)
			{
				Combatant targetCombatant = target.GetComponent<Combatant>();
				if (targetCombatant)
				{
					CombatantLog.CreateFloater(Game.FloatyTextType.Generic, targetCombatant, perkedText);
				}
			}
		}
	}

	/// <summary>
	/// Applies only when the effect has a CombatantAttackResponse with a LinkLifetimeToEffect. It
	/// walks SpawnedEffects in order and counts entries whose Id matches, then adds a
	/// DestroyOnGODestroyed that targets the match at position index. For example, index 2 with
	/// matches at list positions 0, 3 and 5 picks the one at position 5. For clones (index above
	/// 0), TriggeredEffect is also re-instantiated under the response. A new ActionEvent element
	/// that applies the response's Targeting is queued as well.
	/// </summary>
	private void LinkLifetimes(GameObject effect, int index)
	{
		CombatantAttackResponse attackResponse = effect.GetComponent<CombatantAttackResponse>();
		if (attackResponse && attackResponse.LinkLifetimeToEffect != null)
		{
			int linkIndex = index;
			foreach (GameObject spawnedEffect in SpawnedEffects)
			{
				CardEffectBase linkedEffect = spawnedEffect.GetComponent<CardEffectBase>();
				if (!(linkedEffect != null) || linkedEffect.Id != attackResponse.LinkLifetimeToEffect.Id)
				{
					continue;
				}
				if (linkIndex == 0)
				{
					DestroyOnGODestroyed destroyOnGODestroyed = attackResponse.gameObject.AddComponent<DestroyOnGODestroyed>();
					destroyOnGODestroyed.Target = linkedEffect.gameObject;
					break;
				}
				linkIndex--;
			}
			if (index <= 0)
			{
				return;
			}
			CardEffectBase cardEffectBase = UnityEngine.Object.Instantiate(attackResponse.TriggeredEffect);
			cardEffectBase.transform.SetParent(attackResponse.transform, false);
			attackResponse.TriggeredEffect = cardEffectBase;
			CardSequenceElement cardSequenceElement = new CardSequenceElement();
			cardSequenceElement.Engine = this;
			cardSequenceElement.WhenToTrigger = TriggerType.ActionEvent;
			cardSequenceElement.SourceActionEvent = "HACK";
			cardSequenceElement.WhatToTrigger = CardSequenceElement.OutputTriggerType.ApplyEffects;
			cardSequenceElement.targetEffects = new List<Targeting>
			{
				attackResponse.GetComponent<Targeting>()
			};
			// The queued element fires only when FireActionTrigger receives its SourceActionEvent
			// name.
			NewSequencerElements.Add(cardSequenceElement);
		}
	}

	/// <summary>
	/// The effect must be attached before ActivateEffect runs, because ActivateEffect reads the
	/// target from the transform parent. The method then looks for EffectFinished elements whose
	/// source is the template and whose WhatToTrigger is 0. Each follow-on effect that passes the
	/// perk and talent checks is placed on the same target. For a clone, a copy of the follow-on is
	/// attached, and a new element sourced by the clone's Targeting is queued so that the clone's
	/// own finish fires it. For the template, the shared follow-on object itself is moved.
	/// </summary>
	private void ApplyEffectToTarget(GameObject effect, GameObject target, GameObject template_effect)
	{
		effect.SetActive(true);
		AttachEffectToTarget(effect, target);
		ActivateEffect(effect);
		List<string> perked_texts = new List<string>();
		foreach (CardSequenceElement element in Sequencer)
		{
			if (element.WhenToTrigger != TriggerType.EffectFinished || element.WhatToTrigger != 0 || element.SourceEffect == null || !(element.SourceEffect.gameObject == template_effect))
			{
				continue;
			}
			foreach (Targeting targetEffect in element.TargetEffects)
			{
				if (targetEffect == null || !DoPerksAndTalentsAllowToApply(targetEffect.gameObject, ref perked_texts))
				{
					continue;
				}
				if (effect != template_effect)
				{
					CardSequenceElement cardSequenceElement = new CardSequenceElement();
					cardSequenceElement.Engine = this;
					cardSequenceElement.WhenToTrigger = TriggerType.EffectFinished;
					cardSequenceElement.SourceEffect = effect.gameObject.GetComponent<Targeting>();
					cardSequenceElement.WhatToTrigger = element.WhatToTrigger;
					GameObject targetEffectCopy = UnityEngine.Object.Instantiate(targetEffect.gameObject);
					cardSequenceElement.targetEffects = new List<Targeting>
					{
						targetEffectCopy.GetComponent<Targeting>()
					};
					AttachEffectToTarget(targetEffectCopy, target);
					NewSequencerElements.Add(cardSequenceElement);
				}
				else
				{
					AttachEffectToTarget(targetEffect.gameObject, target);
				}
			}
		}
	}

	/// <summary>
	/// Parents the effect under the target, gives any Charge effect a DestroyOnCharge (added at
	/// most once per object), and records the effect for the finish check.
	/// </summary>
	private void AttachEffectToTarget(GameObject effect, GameObject target)
	{
		effect.transform.parent = target.transform;
		Charge charge = effect.GetComponent<Charge>();
		if (charge != null)
		{
			DestroyOnCharge destroyOnCharge = effect.GetComponent<DestroyOnCharge>();
			if (destroyOnCharge == null)
			{
				destroyOnCharge = effect.AddComponent<DestroyOnCharge>();
			}
		}
		SpawnedEffects.Add(effect);
	}

	/// <summary>
	/// Every CardEffectBase gets this sequencer, including disabled ones, but only enabled ones get
	/// OnApply. The activation floater is suppressed in these cases: Attack damage against an enemy
	/// shield (unless the type is listed in NotBlockedByShields), a non-damage DeBuff against an
	/// enemy shield, Pierce or ShieldSmash damage with no shield present, or a type listed in
	/// HideActivationText. It is also suppressed when the effect has a CreateFloatyText or a Perk,
	/// or when its StatusEffectType is 0.
	/// </summary>
	public void ActivateEffect(GameObject effect)
	{
		GameObject target = effect.transform.parent.gameObject;
		Combatant targetCombatant = target.GetComponent<Combatant>();
		CardEffectBase[] cardEffects = effect.GetComponents<CardEffectBase>();
		foreach (CardEffectBase cardEffectBase in cardEffects)
		{
			cardEffectBase.Sequencer = this;
			if (!cardEffectBase.enabled)
			{
				continue;
			}
			cardEffectBase.OnApply(target);
			if (!targetCombatant)
			{
				continue;
			}
			DealDamage dealDamage = cardEffectBase as DealDamage;
			bool blockedByShield = this.Card.CardType == Card.ECardType.Attack && this.Card.Owner && targetCombatant.Faction != this.Card.Owner.Faction && dealDamage != null && targetCombatant.CurrentShield != null;
			if (blockedByShield && SingletonConfig<CardManager>.Instance.NotBlockedByShields.Contains(cardEffectBase.StatusEffectType))
			{
				blockedByShield = false;
			}
			bool debuffBlockedByShield = this.Card.CardType == Card.ECardType.DeBuff && this.Card.Owner && targetCombatant.Faction != this.Card.Owner.Faction && dealDamage == null && targetCombatant.CurrentShield != null;
			bool pierceWithoutShield = false;
			if (dealDamage != null && targetCombatant.CurrentShield == null && (dealDamage.damageType == Card.ECardDamageType.Pierce || dealDamage.damageType == Card.ECardDamageType.ShieldSmash))
			{
				pierceWithoutShield = true;
			}
			if (!blockedByShield && !debuffBlockedByShield && !pierceWithoutShield && !SingletonConfig<CardManager>.Instance.HideActivationText.Contains(cardEffectBase.StatusEffectType))
			{
				CreateFloatyText floatyText = effect.GetComponent<CreateFloatyText>();
				Perk perk = effect.GetComponent<Perk>();
				if (floatyText == null && perk == null && cardEffectBase.StatusEffectType != 0)
				{
					CombatantLog.CreateFloater(Game.FloatyTextType.Generic, targetCombatant, cardEffectBase.StatusEffectActivate);
				}
			}
		}
		// EffectTarget is notified once per effect object, after all its components have been
		// applied.
		EffectTarget effectTarget = target.GetComponent<EffectTarget>();
		if (effectTarget)
		{
			effectTarget.OnEffectAdded(effect);
		}
	}

	/// <summary>
	/// Buffs are refreshed first. Then each castable Targeting gets the caster and is skipped when
	/// any Perk among its children, inactive ones included, has no perked-up activator controlling
	/// it. The primary effect's targets are inserted at the front and all others are appended.
	/// CardTargeting targets get highlight particles, and repeated targets are removed by Distinct.
	/// If the primary effect is skipped, its targets are missing from the result.
	/// </summary>
	public List<GameObject> OnCardPlayed(Combatant caster)
	{
		List<GameObject> allTargets = new List<GameObject>();
		Card.UpdateBuffs();
		Targeting primaryEffect = Card.GetPrimaryEffect();
		PerkActivator[] perkActivators = Card.GetComponents<PerkActivator>();
		foreach (Targeting targeting in Card.GetEffectsToCast<Targeting>())
		{
			targeting.Caster = caster;
			bool skipEffect = false;
			Perk[] perks = targeting.GetComponentsInChildren<Perk>(true);
			foreach (Perk perk in perks)
			{
				bool perkAllowed = false;
				for (int j = 0; j < perkActivators.Length; j++)
				{
					if (perkActivators[j].PerkedUp && perkActivators[j].ControlsPerk(perk))
					{
						perkAllowed = true;
						break;
					}
				}
				if (perkAllowed)
				{
					continue;
				}
				CombatantAttackResponse attackResponse = perk.GetComponent<CombatantAttackResponse>();
				if (attackResponse && attackResponse.TriggeredEffect)
				{
				}
				skipEffect = true;
			}
			if (skipEffect)
			{
				continue;
			}
			if (targeting)
			{
				List<GameObject> targets = targeting.GetTargets();
				if (targeting == primaryEffect)
				{
					allTargets.InsertRange(0, targets);
				}
				else
				{
					allTargets.AddRange(targets);
				}
				CardTargeting cardTargeting = targeting as CardTargeting;
				if (!cardTargeting)
				{
					continue;
				}
				foreach (GameObject target in targets)
				{
					if (target == null)
					{
						continue;
					}
					Card targetCard = target.GetComponent<Card>();
					if (targetCard && targetCard.CardButton)
					{
						if (targeting.TargetFaction == Targeting.ETargetFaction.Ally)
						{
							targetCard.CardButton.CreateParticleEffect("TargetedFriendly", true, true);
						}
						else
						{
							targetCard.CardButton.CreateParticleEffect("Targeted", true, true);
						}
					}
				}
			}
		}
		allTargets = allTargets.Distinct().ToList();
		return allTargets;
	}

	/// <summary>
	/// Only Attack cards collect targets, and only from Enemy-faction targetings. A target with an
	/// active Disappear effect is marked Dodging outright. Other targets make a dodge attempt
	/// against the owner, unless the card is a limit break or has no owner.
	/// </summary>
	public void CheckForTargetsDodging()
	{
		List<GameObject> source = new List<GameObject>();
		foreach (Targeting targeting in Card.GetEffectsToCast<Targeting>())
		{
			if (this.Card.CardType == Card.ECardType.Attack && targeting && targeting.TargetFaction == Targeting.ETargetFaction.Enemy)
			{
				List<GameObject> targets = targeting.GetTargets();
				source.AddRange(targets);
			}
		}
		source = source.Distinct().ToList();
		foreach (GameObject target in source)
		{
			if (!target)
			{
				continue;
			}
			Combatant targetCombatant = target.GetComponent<Combatant>();
			if (targetCombatant)
			{
				if (targetCombatant.GetActiveEffectsOfType<Disappear>(true).Count > 0)
				{
					targetCombatant.Dodging = true;
				}
				else if (Card && !Card.LimitBreak && Card.Owner)
				{
					targetCombatant.AttemptToDodge(Card.Owner);
				}
			}
		}
	}

	/// <summary>
	/// Each cached list is cleared before GetTargets, so targets are recomputed from the current
	/// state. Highlights are not changed.
	/// </summary>
	public List<GameObject> ForceCardToReAcquireTargets()
	{
		List<GameObject> allTargets = new List<GameObject>();
		foreach (Targeting targeting in Card.GetEffectsToCast<Targeting>())
		{
			if (targeting)
			{
				targeting.ClearCachedTargets();
				List<GameObject> targets = targeting.GetTargets();
				allTargets.AddRange(targets);
			}
		}
		allTargets = allTargets.Distinct().ToList();
		return allTargets;
	}
}
