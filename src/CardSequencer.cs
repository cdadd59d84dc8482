using AdvancedInspector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Component on a card object that routes card triggers to its sequence elements and owns every
/// effect object spawned onto targets; the card object is destroyed once it is waiting to finish
/// and no spawned effect remains.
/// </summary>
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

	public List<CardSequenceElement> Sequencer;

	/// <summary>
	/// Elements created while the sequencer is being iterated go here and are appended by
	/// AddNewElements after the loop, since adding to Sequencer mid-foreach would throw.
	/// </summary>
	public List<CardSequenceElement> NewSequencerElements;

	private Card _Card;

	private ActionBase _Action;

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

	public List<GameObject> GetSpawnedEffects()
	{
		return SpawnedEffects;
	}

	/// <summary>
	/// Caches the sibling Card and ActionBase and initialises each serialized element before any
	/// trigger can fire.
	/// </summary>
	protected void Awake()
	{
		_Card = GetComponent<Card>();
		_Action = GetComponent<ActionBase>();
		NewSequencerElements = new List<CardSequenceElement>();
		foreach (CardSequenceElement item in Sequencer)
		{
			item.Init();
		}
		ValidateFollowOnEffects();
	}

	/// <summary>
	/// Editor-time checks: fills in missing Engine links, reports action events the ActionBase
	/// cannot emit, null target effects and duplicate sequencers.
	/// </summary>
	private void OnValidate()
	{
		for (int i = 0; i < Sequencer.Count; i++)
		{
			if (Sequencer[i] != null && Sequencer[i].Engine == null)
			{
				Sequencer[i].Engine = this;
			}
			// An ActionEvent element only fires if the ActionBase emits an event with exactly this
			// name, so a mismatch means the element silently never runs.
			if (Sequencer[i].WhenToTrigger == TriggerType.ActionEvent)
			{
				List<string> acceptedOutputEvents = new List<string>();
				ActionBase component = GetComponent<ActionBase>();
				if (component != null)
				{
					component.GetAcceptedOutputEvents(ref acceptedOutputEvents);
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
		CardSequencer[] components = GetComponents<CardSequencer>();
		if (components.Length > 1)
		{
			Debug.LogError("Card " + base.gameObject.name + " has more than one card sequencer");
		}
		ValidateFollowOnEffects();
	}

	/// <summary>
	/// Stops the targeting highlight on every cached target card so no highlight outlives the card
	/// that created it.
	/// </summary>
	private void OnDestroy()
	{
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
			foreach (GameObject item in cachedTargets)
			{
				if (item == null)
				{
					continue;
				}
				Card component = item.GetComponent<Card>();
				if (!component || !component.CardButton)
				{
					continue;
				}
				if (cardTargeting.TargetFaction == Targeting.ETargetFaction.Ally)
				{
					component.CardButton.ShutdownParticleEffect("TargetedFriendly", true);
				}
				else
				{
					component.CardButton.ShutdownParticleEffect("Targeted", true);
				}
			}
		}
	}

	private void ValidateFollowOnEffects()
	{
	}

	/// <summary>
	/// OnCast starts charging; OnCharged rolls dodges, refreshes buffs, freezes percentage-based
	/// damage and heals, clears this card's own active effects and then performs the action, before
	/// matching elements fire.
	/// </summary>
	public void FireCardTrigger(TriggerType trigger_type)
	{
		if ((bool)Action)
		{
			switch (trigger_type)
			{
			case TriggerType.OnCast:
				Action.FireEvent("BeginCharging");
				break;
			case TriggerType.OnCharged:
				// Dodges are rolled before effects fire so ApplyEffectToTargets can drop dodging
				// targets as misses.
				CheckForTargetsDodging();
				Card.UpdateBuffs();
				// Percentage values are locked at charge time, so buffs that change after this
				// point do not alter the amount dealt or healed.
				DealBaseDamagePercentage[] componentsInChildren = Card.GetComponentsInChildren<DealBaseDamagePercentage>(true);
				foreach (DealBaseDamagePercentage dealBaseDamagePercentage in componentsInChildren)
				{
					dealBaseDamagePercentage.LockInCachedValue();
				}
				HealBasePercentage[] componentsInChildren2 = Card.GetComponentsInChildren<HealBasePercentage>(true);
				foreach (HealBasePercentage healBasePercentage in componentsInChildren2)
				{
					healBasePercentage.LockInCachedValue();
				}
				if ((bool)Card)
				{
					List<CardEffectBase> activeEffectsOfType = Card.GetActiveEffectsOfType<CardEffectBase>(false);
					foreach (CardEffectBase item in activeEffectsOfType)
					{
						Card.OnEffectRemoved(item);
						UnityEngine.Object.Destroy(item.gameObject);
					}
				}
				Action.FireEvent("PerformAction");
				break;
			}
		}
		foreach (CardSequenceElement item2 in Sequencer)
		{
			if (item2.WhenToTrigger == trigger_type)
			{
				item2.Fire();
				// Firing an element can change the target set, so dodges are re-rolled after each
				// OnCast or OnCharged element.
				if (trigger_type == TriggerType.OnCharged || trigger_type == TriggerType.OnCast)
				{
					CheckForTargetsDodging();
				}
			}
		}
		AddNewElements();
	}

	public void FireActionTrigger(string trigger_name)
	{
		foreach (CardSequenceElement item in Sequencer)
		{
			if (item.WhenToTrigger == TriggerType.ActionEvent && item.SourceActionEvent == trigger_name)
			{
				item.Fire();
			}
		}
		AddNewElements();
	}

	/// <summary>
	/// Called when a spawned effect ends: informs its holder, fires elements chained to that
	/// effect, then stops tracking it so Update can finish the card.
	/// </summary>
	public void OnEffectFinished(CardEffectBase effect)
	{
		EffectTarget componentInParent = effect.GetComponentInParent<EffectTarget>();
		if ((bool)componentInParent)
		{
			componentInParent.OnEffectRemoved(effect);
		}
		foreach (CardSequenceElement item in Sequencer)
		{
			if (item.WhenToTrigger == TriggerType.EffectFinished && item.SourceEffect != null && item.SourceEffect.gameObject == effect.gameObject)
			{
				item.Fire();
			}
		}
		AddNewElements();
		// Removed last so the spawned count cannot reach zero, and the card be destroyed, while
		// follow-on effects are still being created above.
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

	public bool IsActionFinished()
	{
		bool result = true;
		// State 0 of the action is taken as idle; any other state means the action is still
		// running.
		if ((bool)Action && Action.CurrentState != 0)
		{
			result = false;
		}
		return result;
	}

	/// <summary>
	/// Drives the card's end of life: destroyed effects are pruned, a finished action moves the
	/// card on, and a card waiting to finish is destroyed once nothing it spawned is alive.
	/// </summary>
	private void Update()
	{
		// Walked backwards so RemoveAt does not skip the entry after a removed one.
		for (int num = SpawnedEffects.Count - 1; num >= 0; num--)
		{
			GameObject gameObject = SpawnedEffects[num];
			if (gameObject == null)
			{
				SpawnedEffects.RemoveAt(num);
			}
		}
		if ((bool)Card)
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
	/// Returns false when an inactive talent level-up names this effect or charge, or when a perk
	/// on the effect belongs to an activator that is not perked up.
	/// </summary>
	private bool DoPerksAndTalentsAllowToApply(GameObject effect, ref List<string> perked_texts)
	{
		CardEffectBase component = effect.GetComponent<CardEffectBase>();
		Charge component2 = effect.GetComponent<Charge>();
		TalentLevelUp[] components = effect.GetComponents<TalentLevelUp>();
		for (int num = 0; num < components.Length; num++)
		{
			if (!components[num].IsActive)
			{
				if ((bool)components[num].effectToLevelUp && components[num].effectToLevelUp.Id == component.Id)
				{
					return false;
				}
				if ((bool)components[num].chargeToLevelUp && (bool)component2 && components[num].chargeToLevelUp.Id == component2.Id)
				{
					return false;
				}
			}
		}
		PerkActivator[] components2 = GetComponents<PerkActivator>();
		foreach (PerkActivator perkActivator in components2)
		{
			bool flag = false;
			Perk component3 = effect.GetComponent<Perk>();
			IPerkable perkable = component == null ? null : (component as IPerkable);
			if (component3 != null)
			{
				if (perkActivator.ControlsPerk(component3))
				{
					if (!perkActivator.PerkedUp)
					{
						return false;
					}
					flag = true;
				}
			}
			else if (perkable != null && perkActivator.PerkedUp && perkActivator.ControlsPerk(perkable))
			{
				flag = true;
			}
			if (flag && (bool)perkActivator && perkActivator.PerkedUp)
			{
			}
		}
		return true;
	}

	/// <summary>
	/// Resolves the targets of one effect object, filters out invalid, dodging and
	/// condition-failing targets, then applies the object itself to the first target and a copy to
	/// each further target.
	/// </summary>
	public void ApplyEffectToTargets(GameObject effect)
	{
		List<string> perked_texts = new List<string>();
		// A blocked effect returns here without being destroyed or tracked.
		if (!DoPerksAndTalentsAllowToApply(effect, ref perked_texts))
		{
			return;
		}
		CardEffectBase component = effect.GetComponent<CardEffectBase>();
		Targeting component2 = effect.GetComponent<Targeting>();
		List<GameObject> list = new List<GameObject>();
		if ((bool)component2)
		{
			list = component2.GetTargets();
			CardTargeting cardTargeting = component2 as CardTargeting;
			if ((bool)cardTargeting)
			{
				foreach (GameObject item in list)
				{
					if (item == null)
					{
						continue;
					}
					Card component3 = item.GetComponent<Card>();
					if ((bool)component3 && (bool)component3.CardButton)
					{
						// Targeting highlights are turned off as the effect lands, using the same
						// name chosen for the faction when they were created.
						if (cardTargeting.TargetFaction == Targeting.ETargetFaction.Ally)
						{
							component3.CardButton.ShutdownParticleEffect("TargetedFriendly", false);
						}
						else
						{
							component3.CardButton.ShutdownParticleEffect("Targeted", false);
						}
					}
				}
			}
		}
		ActivationCondition activation_condition = effect.GetComponent<ActivationCondition>();
		// With AllTargets, one failing target cancels the effect for every target, not just that
		// one.
		if ((bool)activation_condition && activation_condition.AllTargets)
		{
			bool flag = true;
			foreach (GameObject item2 in list)
			{
				string res = string.Empty;
				if (!activation_condition.IsValidTarget(item2, ref res, Card))
				{
					flag = false;
				}
			}
			if (!flag)
			{
				list.Clear();
			}
		}
		CardEffectBase[] card_effects = effect.GetComponents<CardEffectBase>();
		bool play_missed_sound = false;
		// Each removed target is a miss or an invalid target; floaters explain why, and at most
		// one miss sound plays for the whole batch.
		list.RemoveAll((GameObject x) =>
		{
			if (x == null)
			{
				return true;
			}
			Combatant component4 = x.GetComponent<Combatant>();
			Card component5 = x.GetComponent<Card>();
			if ((bool)activation_condition)
			{
				string res2 = string.Empty;
				if (!activation_condition.IsValidTarget(x, ref res2, Card))
				{
					return true;
				}
			}
			foreach (CardEffectBase cardEffectBase in card_effects)
			{
				string res3 = string.Empty;
				if (!cardEffectBase.IsValidTarget(x, ref res3, Card))
				{
					if ((bool)component4 && res3 != string.Empty)
					{
						CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, component4, res3.Localise());
					}
					return true;
				}
			}
			// Flurry charges still land on dodging targets; anything else is a miss and sends
			// HitTaken to the target's active effects.
			if ((bool)component4 && component4.Dodging || ((bool)component5 && component5.Owner.Dodging))
			{
				FlurryCharge component6 = effect.GetComponent<FlurryCharge>();
				if (component6 == null)
				{
					if ((bool)component4)
					{
						component4.SendMessageToActiveEffects("HitTaken");
						CombatantLog.CreateFloater(Game.FloatyTextType.Weakness, component4, "HUD_MISS".Localise());
					}
					bool flag2 = true;
					if ((bool)Card && (bool)Card.Owner)
					{
						GameObject weapon = Card.Owner.GetWeapon(Card.onDemandWeaponPrefab.GetReference());
						if ((bool)weapon)
						{
							ParticleProjectile component7 = weapon.GetComponent<ParticleProjectile>();
							// When the weapon's third projectile effect has its own impact sounds,
							// the generic miss sound is skipped.
							if ((bool)component7 && component7.Effects.Length > 2 && component7.Effects[2].ImpactSoundEffects != null && component7.Effects[2].ImpactSoundEffects.Count > 0)
							{
								flag2 = false;
							}
						}
					}
					if (flag2)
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
		// With no valid target left the effect object is destroyed rather than left unparented and
		// untracked.
		if (list.Count == 0)
		{
			UnityEngine.Object.Destroy(effect);
			return;
		}
		// The first target receives the original object; each further target gets a copy so every
		// target owns its effect's lifetime.
		ApplyEffectToTarget(effect, list[0], effect);
		for (int num = 1; num < list.Count; num++)
		{
			GameObject gameObject = UnityEngine.Object.Instantiate(effect);
			CardEffectBase component8 = gameObject.GetComponent<CardEffectBase>();
			IPerkable perkable = component as IPerkable;
			IPerkable perkable2 = component8 as IPerkable;
			// Copies do not inherit perk registration, so every activator controlling the original
			// perk also registers the copy.
			if (perkable != null && (bool)component.Card)
			{
				PerkActivator[] components = component.Card.GetComponents<PerkActivator>();
				for (int i = 0; i < components.Length; i++)
				{
					if (components[i].ControlsPerk(perkable))
					{
						components[i].AddPerk(perkable2);
					}
				}
			}
			if ((bool)component && (bool)component8)
			{
				component8.OnCreated(component.Owner, component.Sequencer, component);
			}
			ApplyEffectToTarget(gameObject, list[num], effect);
			LinkLifetimes(gameObject, num);
		}
		LinkLifetimes(effect, 0);
		foreach (string item4 in perked_texts)
		{
			foreach (GameObject item5 in list)
			{
				Combatant component9 = item5.GetComponent<Combatant>();
				if ((bool)component9)
				{
					CombatantLog.CreateFloater(Game.FloatyTextType.Generic, component9, item4);
				}
			}
		}
	}

	/// <summary>
	/// For an attack response with a linked effect, ties this copy's life to the index-th spawned
	/// effect with that Id, so the nth copy follows the nth linked effect.
	/// </summary>
	private void LinkLifetimes(GameObject effect, int index)
	{
		CombatantAttackResponse component = effect.GetComponent<CombatantAttackResponse>();
		if ((bool)component && component.LinkLifetimeToEffect != null)
		{
			int num = index;
			foreach (GameObject spawnedEffect in SpawnedEffects)
			{
				CardEffectBase component2 = spawnedEffect.GetComponent<CardEffectBase>();
				if (!(component2 != null) || component2.Id != component.LinkLifetimeToEffect.Id)
				{
					continue;
				}
				if (num == 0)
				{
					DestroyOnGODestroyed destroyOnGODestroyed = component.gameObject.AddComponent<DestroyOnGODestroyed>();
					destroyOnGODestroyed.Target = component2.gameObject;
					break;
				}
				num--;
			}
			// The original (index 0) keeps its triggered effect; copies need their own instance
			// and a sequence element to fire it.
			if (index <= 0)
			{
				return;
			}
			CardEffectBase cardEffectBase = UnityEngine.Object.Instantiate(component.TriggeredEffect);
			cardEffectBase.transform.SetParent(component.transform, false);
			component.TriggeredEffect = cardEffectBase;
			CardSequenceElement cardSequenceElement = new CardSequenceElement();
			cardSequenceElement.Engine = this;
			cardSequenceElement.WhenToTrigger = TriggerType.ActionEvent;
			// This event name is one the ActionBase is not shown emitting, so the element is only
			// ever fired by something calling FireActionTrigger with that exact name.
			cardSequenceElement.SourceActionEvent = "HACK";
			cardSequenceElement.WhatToTrigger = CardSequenceElement.OutputTriggerType.ApplyEffects;
			cardSequenceElement.targetEffects = new List<Targeting>
			{
				component.GetComponent<Targeting>()
			};
			NewSequencerElements.Add(cardSequenceElement);
		}
	}

	/// <summary>
	/// Attaches and activates the effect, then attaches its EffectFinished follow-ons to the same
	/// target; copies get cloned follow-ons and a matching element, since the serialized elements
	/// point only at the template.
	/// </summary>
	private void ApplyEffectToTarget(GameObject effect, GameObject target, GameObject template_effect)
	{
		effect.SetActive(true);
		AttachEffectToTarget(effect, target);
		ActivateEffect(effect);
		List<string> perked_texts = new List<string>();
		foreach (CardSequenceElement element in Sequencer)
		{
			// WhatToTrigger 0 is the only output kind handled here; other outputs and other
			// sources are left for normal triggering.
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
					GameObject obj = UnityEngine.Object.Instantiate(targetEffect.gameObject);
					cardSequenceElement.targetEffects = new List<Targeting>
					{
						obj.GetComponent<Targeting>()
					};
					AttachEffectToTarget(obj, target);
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
	/// Parents the effect to its target and tracks it, which keeps the card alive; charges also get
	/// DestroyOnCharge, added only if not already present.
	/// </summary>
	private void AttachEffectToTarget(GameObject effect, GameObject target)
	{
		effect.transform.parent = target.transform;
		Charge component = effect.GetComponent<Charge>();
		if (component != null)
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
	/// Requires the effect to be parented already, since the target is read from the parent.
	/// </summary>
	public void ActivateEffect(GameObject effect)
	{
		GameObject gameObject = effect.transform.parent.gameObject;
		Combatant component = gameObject.GetComponent<Combatant>();
		CardEffectBase[] components = effect.GetComponents<CardEffectBase>();
		foreach (CardEffectBase cardEffectBase in components)
		{
			cardEffectBase.Sequencer = this;
			if (!cardEffectBase.enabled)
			{
				continue;
			}
			cardEffectBase.OnApply(gameObject);
			if (!component)
			{
				continue;
			}
			DealDamage dealDamage = cardEffectBase as DealDamage;
			// Damage against an enemy shield shows no activation floater unless that status type
			// bypasses shields.
			bool flag = this.Card.CardType == Card.ECardType.Attack && this.Card.Owner && component.Faction != this.Card.Owner.Faction && dealDamage != null && component.CurrentShield != null;
			if (flag && SingletonConfig<CardManager>.Instance.NotBlockedByShields.Contains(cardEffectBase.StatusEffectType))
			{
				flag = false;
			}
			bool flag2 = this.Card.CardType == Card.ECardType.DeBuff && this.Card.Owner && component.Faction != this.Card.Owner.Faction && dealDamage == null && component.CurrentShield != null;
			bool flag3 = false;
			// Pierce and shield-smash damage also hide the floater when the target has no shield.
			if (dealDamage != null && component.CurrentShield == null && (dealDamage.damageType == Card.ECardDamageType.Pierce || dealDamage.damageType == Card.ECardDamageType.ShieldSmash))
			{
				flag3 = true;
			}
			if (!flag && !flag2 && !flag3 && !SingletonConfig<CardManager>.Instance.HideActivationText.Contains(cardEffectBase.StatusEffectType))
			{
				CreateFloatyText component2 = effect.GetComponent<CreateFloatyText>();
				Perk component3 = effect.GetComponent<Perk>();
				if (component2 == null && component3 == null && cardEffectBase.StatusEffectType != 0)
				{
					CombatantLog.CreateFloater(Game.FloatyTextType.Generic, component, cardEffectBase.StatusEffectActivate);
				}
			}
		}
		EffectTarget component4 = gameObject.GetComponent<EffectTarget>();
		if ((bool)component4)
		{
			component4.OnEffectAdded(effect);
		}
	}

	/// <summary>
	/// Gathers targets for the card being played, with the primary effect's targets first,
	/// highlights targeted cards, and returns the list without duplicates.
	/// </summary>
	public List<GameObject> OnCardPlayed(Combatant caster)
	{
		List<GameObject> list = new List<GameObject>();
		Card.UpdateBuffs();
		Targeting primaryEffect = Card.GetPrimaryEffect();
		PerkActivator[] components = Card.GetComponents<PerkActivator>();
		foreach (Targeting item in Card.GetEffectsToCast<Targeting>())
		{
			item.Caster = caster;
			bool flag = false;
			Perk[] componentsInChildren = item.GetComponentsInChildren<Perk>(true);
			foreach (Perk perk in componentsInChildren)
			{
				bool flag2 = false;
				for (int j = 0; j < components.Length; j++)
				{
					if (components[j].PerkedUp && components[j].ControlsPerk(perk))
					{
						flag2 = true;
						break;
					}
				}
				// Perks controlled by a perked-up activator are allowed; any other perk in the
				// effect skips the whole effect.
				if (flag2)
				{
					continue;
				}
				CombatantAttackResponse component = perk.GetComponent<CombatantAttackResponse>();
				if ((bool)component && (bool)component.TriggeredEffect)
				{
				}
				flag = true;
			}
			if (flag)
			{
				continue;
			}
			if ((bool)item)
			{
				List<GameObject> targets = item.GetTargets();
				if (item == primaryEffect)
				{
					list.InsertRange(0, targets);
				}
				else
				{
					list.AddRange(targets);
				}
				CardTargeting cardTargeting = item as CardTargeting;
				if (!cardTargeting)
				{
					continue;
				}
				foreach (GameObject item2 in targets)
				{
					if (item2 == null)
					{
						continue;
					}
					Card component2 = item2.GetComponent<Card>();
					if ((bool)component2 && (bool)component2.CardButton)
					{
						if (item.TargetFaction == Targeting.ETargetFaction.Ally)
						{
							component2.CardButton.CreateParticleEffect("TargetedFriendly", true, true);
						}
						else
						{
							component2.CardButton.CreateParticleEffect("Targeted", true, true);
						}
					}
				}
			}
		}
		list = list.Distinct().ToList();
		return list;
	}

	/// <summary>
	/// Only enemy targets of attack cards can dodge; a target with an active Disappear always
	/// dodges, while limit-break cards are never dodged otherwise.
	/// </summary>
	public void CheckForTargetsDodging()
	{
		List<GameObject> source = new List<GameObject>();
		foreach (Targeting item in Card.GetEffectsToCast<Targeting>())
		{
			if (this.Card.CardType == Card.ECardType.Attack && (bool)item && item.TargetFaction == Targeting.ETargetFaction.Enemy)
			{
				List<GameObject> targets = item.GetTargets();
				source.AddRange(targets);
			}
		}
		source = source.Distinct().ToList();
		foreach (GameObject item2 in source)
		{
			if (!item2)
			{
				continue;
			}
			Combatant component = item2.GetComponent<Combatant>();
			if ((bool)component)
			{
				if (component.GetActiveEffectsOfType<Disappear>(true).Count > 0)
				{
					component.Dodging = true;
				}
				else if ((bool)Card && !Card.LimitBreak && (bool)Card.Owner)
				{
					component.AttemptToDodge(Card.Owner);
				}
			}
		}
	}

	/// <summary>
	/// Drops every cached target list so targets are chosen again, e.g. after the board changed.
	/// </summary>
	public List<GameObject> ForceCardToReAcquireTargets()
	{
		List<GameObject> list = new List<GameObject>();
		foreach (Targeting item in Card.GetEffectsToCast<Targeting>())
		{
			if ((bool)item)
			{
				item.ClearCachedTargets();
				List<GameObject> targets = item.GetTargets();
				list.AddRange(targets);
			}
		}
		list = list.Distinct().ToList();
		return list;
	}
}
