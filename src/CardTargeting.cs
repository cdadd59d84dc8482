using AdvancedInspector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Targeting that selects cards held by the combatant targets instead of the combatants themselves.
/// </summary>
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
		/// Tag name in upper case; an AttackType of 0 gives an empty tag.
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
			string text = string.Empty;
			switch (TargetType)
			{
			case ECardTargetType.CardType:
				text = text + "CardType - " + CardType;
				break;
			case ECardTargetType.AttackType:
				text = text + "AttackType - " + AttackType;
				break;
			case ECardTargetType.Element:
				text = text + "Element - " + Element;
				break;
			}
			return text;
		}
	}

	public bool ApplyToSelf;

	public List<CardTargetType> TargetTypes;

	[JsonProperty("deckEffectorText")]
	public string DeckEffectorText;

	[Restrict("RestrictToDeckEffectorTypes")]
	public string DeckEffectorParticles;

	/// <summary>
	/// Result is cached until cleared, so a random trim to MaxTargets stays fixed for the rest of
	/// the card's resolution.
	/// </summary>
	public override List<GameObject> GetTargets()
	{
		if (CachedTargetList != null)
		{
			return CachedTargetList;
		}
		CachedTargetList = new List<GameObject>();
		if (ApplyToSelf && (bool)base.transform.parent)
		{
			Card component = base.transform.parent.GetComponent<Card>();
			CachedTargetList.Add(component.gameObject);
			return CachedTargetList;
		}
		List<GameObject> combatantTargets = GetCombatantTargets();
		List<Card> list = new List<Card>();
		foreach (GameObject item in combatantTargets)
		{
			list.AddRange(item.GetComponentsInChildren<Card>());
		}
		foreach (Card item2 in list)
		{
			// Limit-break cards and cards not in state 0 are never targeted.
			if (item2.LimitBreak)
			{
				continue;
			}
			if (item2.CurrentState != 0)
			{
				continue;
			}
			// An enemy-targeting effect skips cards that already carry an enemy card-targeting
			// effect, so one card is not stacked with them.
			bool flag = TargetFaction == ETargetFaction.Enemy;
			if (flag)
			{
				bool flag2 = false;
				List<GameObject> activeEffects = item2.GetActiveEffects();
				foreach (GameObject item3 in activeEffects)
				{
					if ((bool)item3)
					{
						CardTargeting component2 = item3.GetComponent<CardTargeting>();
						if (component2.TargetFaction == ETargetFaction.Enemy)
						{
							flag2 = true;
							break;
						}
					}
				}
				if (flag2)
				{
					continue;
				}
			}
			if (Tags.Count == 0)
			{
				CachedTargetList.Add(item2.gameObject);
				continue;
			}
			Tags component3 = item2.GetComponent<Tags>();
			if (component3 != null && Tags.Intersect(component3.Names).Count() > 0)
			{
				CachedTargetList.Add(item2.gameObject);
			}
		}
		// MaxTargets 0 or less means no limit; otherwise random targets are removed until the
		// count fits, e.g. 5 candidates with MaxTargets 2 drops 3 at random.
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
