using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A player combatant's hand on screen: a card button per slot, the limit break slot with its
/// charge fill.
/// </summary>
public class CombatantCardUI : MonoBehaviour
{
	/// <summary>
	/// One place in the hand, holding the button of the card shown there.
	/// </summary>
	[Serializable]
	public class CardSlot
	{
		public CardButtonNew CardUI;
	}

	public List<CardSlot> CardSlots = new List<CardSlot>();
	public CardSlot LimitBreakSlot = new CardSlot();
	public GameObject CardButtonPrefab;
	public RectTransform CardList;
	public GameObject LimitBreakContent;
	public Image LimitBreakChargeFill;

	public Combatant Combatant { get; set; }
	public Card DraggedCard { get; set; }

	public void SetUpUI(CombatTeamMember member)
	{
		Combatant = member.Combatant;
		// Buttons are added from the prefab until the whole hand has a slot.
		while (CardButtonPrefab && CardSlots.Count < Combatant.HandSize)
		{
			AddSlot();
		}
	}

	private CardSlot AddSlot()
	{
		GameObject button = Instantiate(CardButtonPrefab);
		button.transform.SetParent(CardList ? CardList : transform, false);
		button.SetActive(false);
		CardSlot slot = new CardSlot();
		slot.CardUI = button.GetComponent<CardButtonNew>();
		CardSlots.Add(slot);
		return slot;
	}

	/// <summary>
	/// Shows the cards the combatant already holds, drawn before this UI existed.
	/// </summary>
	public void TakeControlOfCards()
	{
		foreach (Card card in Combatant.GetComponentsInChildren<Card>())
		{
			if (card.CurrentState == Card.ECardState.Inactive && FindSlot(card) == null)
			{
				CreateCard(card, card.LimitBreak);
			}
		}
	}

	public void CreateCard(Card card, bool limit_break = false)
	{
		CardSlot slot = limit_break ? LimitBreakSlot : FindSlot(null);
		if (slot == null && CardButtonPrefab)
		{
			slot = AddSlot();
		}
		if (slot == null || !slot.CardUI)
		{
			Debug.LogError("No free card slot for " + card, this);
			return;
		}
		slot.CardUI.gameObject.SetActive(true);
		slot.CardUI.SetCard(card);
	}

	public void RemoveCard(Card card)
	{
		CardSlot slot = FindSlot(card);
		if (slot != null)
		{
			slot.CardUI.Card = null;
			slot.CardUI.gameObject.SetActive(false);
		}
		if (DraggedCard == card)
		{
			DraggedCard = null;
		}
	}

	public void DestroyCards()
	{
		List<CardSlot> slots = new List<CardSlot>(CardSlots);
		slots.Add(LimitBreakSlot);
		foreach (CardSlot slot in slots)
		{
			if (slot.CardUI && slot.CardUI.Card)
			{
				Destroy(slot.CardUI.Card.gameObject);
				slot.CardUI.Card = null;
				slot.CardUI.gameObject.SetActive(false);
			}
		}
		DraggedCard = null;
	}

	public void SetTrigger(string name)
	{
		Animator animator = GetComponent<Animator>();
		if (animator)
		{
			animator.SetTrigger(name);
		}
	}

	public bool WantsToShowDeckEffect()
	{
		return CardSlots.Exists(x => x.CardUI && x.CardUI.WantsToShowDeckEffect);
	}

	private CardSlot FindSlot(Card card)
	{
		if (LimitBreakSlot.CardUI && card && LimitBreakSlot.CardUI.Card == card)
		{
			return LimitBreakSlot;
		}
		return CardSlots.Find(x => x.CardUI && x.CardUI.Card == card);
	}

	/// <summary>
	/// The player's hand is drawn back up between cards, as CombatantAI does for the combatants it
	/// plays.
	/// </summary>
	private void Update()
	{
		if (Combatant && Combatant.CardInPlay == null)
		{
			Combatant.RefillHand();
		}
		// A card the game disables (an onboarding step, an effect preventing it) is greyed and can't be dragged.
		foreach (CardSlot slot in CardSlots)
		{
			Button button = slot.CardUI && slot.CardUI.Card ? slot.CardUI.GetComponent<Button>() : null;
			if (button)
			{
				button.interactable = !slot.CardUI.Card.IsDisabled();
			}
		}
		if (Combatant && Combatant.LimitBreakCard && LimitBreakChargeFill)
		{
			bool charging = false;
			float time_remaining = 0;
			int notches_remaining = 0;
			LimitBreakChargeFill.fillAmount = Combatant.GetLimitBreakCharge(ref charging, ref time_remaining, ref notches_remaining);
		}
	}
}
