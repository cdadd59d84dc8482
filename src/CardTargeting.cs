/*
 * Chooses cards rather than combatants. It expands the base combatant targets to their child
 * cards, filters out the ineligible ones, and caches the result. When MaxTargets is positive, it
 * trims the list to that size by random removal. CardTargetType describes a single filter by card
 * type, attack type or element.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AdvancedInspector(InspectDefaultItems = true)]
public class CardTargeting : Targeting
{
	[Serializable]
	public class CardTargetType
	{
		public enum ECardTargetType
		{
			CardType,
			AttackType,
			Element
		}

		public ECardTargetType TargetType;

		[Inspect("IsCardType")]
		public Card.ECardType CardType;

		[Inspect("IsAttackType")]
		public Card.ECardAttackType AttackType;

		[Inspect("IsElement")]
		public Card.ECardElement Element;

		/// <summary>
		/// These predicates are named by the Inspect attributes above, so only the field matching
		/// TargetType is tied to its check.
		/// </summary>
		private bool IsCardType()
		{
			return TargetType == ECardTargetType.CardType;
		}

		private bool IsAttackType()
		{
			return TargetType == ECardTargetType.AttackType;
		}

		private bool IsElement()
		{
			return TargetType == ECardTargetType.Element;
		}

		/// <summary>
		/// Returns the upper-cased enum name of the selected field. An AttackType of 0 yields an
		/// empty string.
		/// </summary>
		public string GetTag()
		{
			switch (TargetType)
			{
			case ECardTargetType.CardType:
				return CardType.ToString().ToUpper();
			case ECardTargetType.AttackType:
				if (AttackType != 0)
				{
					return AttackType.ToString().ToUpper();
				}
				break;
			case ECardTargetType.Element:
				return Element.ToString().ToUpper();
			}
			return string.Empty;
		}

		public override string ToString()
		{
			string description = string.Empty;
			switch (TargetType)
			{
			case ECardTargetType.CardType:
				description = description + "CardType - " + CardType;
				break;
			case ECardTargetType.AttackType:
				description = description + "AttackType - " + AttackType;
				break;
			case ECardTargetType.Element:
				description = description + "Element - " + Element;
				break;
			}
			return description;
		}
	}

	public bool ApplyToSelf;

	public List<CardTargetType> TargetTypes;

	[JsonProperty("deckEffectorText")]
	public string DeckEffectorText;

	[Restrict("RestrictToDeckEffectorTypes")]
	public string DeckEffectorParticles;

	/// <summary>
	/// Once built, the same cached list is returned until something clears it. ApplyToSelf with a
	/// parent returns only the parent's card, which requires that parent to have a Card. Otherwise
	/// limit-break cards and cards whose CurrentState is not 0 are skipped. Enemy targeting also
	/// skips a card that already carries an active effect with Enemy-faction CardTargeting. An
	/// empty Tags list accepts every card, and a non-empty one needs at least one shared name.
	/// </summary>
	public override List<GameObject> GetTargets()
	{
		if (CachedTargetList != null)
		{
			return CachedTargetList;
		}
		CachedTargetList = new List<GameObject>();
		if (ApplyToSelf && base.transform.parent)
		{
			Card parentCard = base.transform.parent.GetComponent<Card>();
			CachedTargetList.Add(parentCard.gameObject);
			return CachedTargetList;
		}
		List<GameObject> combatantTargets = GetCombatantTargets();
		List<Card> cards = new List<Card>();
		foreach (GameObject combatantTarget in combatantTargets)
		{
			cards.AddRange(combatantTarget.GetComponentsInChildren<Card>());
		}
		foreach (Card card in cards)
		{
			if (card.LimitBreak)
			{
				continue;
			}
			if (card.CurrentState != 0)
			{
				continue;
			}
			bool targetsEnemy = TargetFaction == ETargetFaction.Enemy;
			if (targetsEnemy)
			{
				bool hasEnemyCardTargeting = false;
				List<GameObject> activeEffects = card.GetActiveEffects();
				foreach (GameObject activeEffect in activeEffects)
				{
					if (activeEffect)
					{
						CardTargeting effectTargeting = activeEffect.GetComponent<CardTargeting>();
						if (effectTargeting.TargetFaction == ETargetFaction.Enemy)
						{
							hasEnemyCardTargeting = true;
							break;
						}
					}
				}
				if (hasEnemyCardTargeting)
				{
					continue;
				}
			}
			if (Tags.Count == 0)
			{
				CachedTargetList.Add(card.gameObject);
				continue;
			}
			Tags cardTags = card.GetComponent<Tags>();
			if (cardTags != null && Tags.Intersect(cardTags.Names).Count() > 0)
			{
				CachedTargetList.Add(card.gameObject);
			}
		}
		// For example, five candidates with MaxTargets 2 lose three random entries. A MaxTargets
		// of 0 or less keeps them all.
		if (MaxTargets > 0)
		{
			while (CachedTargetList.Count > MaxTargets && CachedTargetList.Count > 0)
			{
				CachedTargetList.RemoveAt(UnityEngine.Random.Range(0, CachedTargetList.Count));
			}
		}
		return CachedTargetList;
	}
}
