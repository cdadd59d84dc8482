/*
 * Scripts the first dungeon fight. It supplies a player deck per archetype, restricts each guided
 * hero to the card in slot 1, and completes itself once the player has cleared the configured
 * dungeon. On BeginFight it sets the speeds of the two slot-1 cards and hides hero switching; it
 * then focuses the timeline and forces the two card plays in order. On WaitForAction it releases
 * all cards. Update also auto-passes the first ally in SkipSunshine and finishes the step when
 * Session reports the dungeon done.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	public class BHH_FirstDungeon : OnboardingStep, IOverrideDeck
	{
		/// <summary>
		/// Starting decks per archetype, read by GetPlayerDeck; entries with no archetype are
		/// skipped.
		/// </summary>
		public List<ArchetypeDeck> archetypeDecks;

		[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
		public Dungeon dungeon;

		/// <summary>
		/// Returns a new list copied from the first deck whose archetype Id matches, so callers can
		/// change it without touching the configured list; an archetype with no entry gets an empty
		/// list.
		/// </summary>
		public List<GameObject> GetPlayerDeck(Archetype a)
		{
			for (int i = 0; i < archetypeDecks.Count; i++)
			{
				if (archetypeDecks[i].archetype && archetypeDecks[i].archetype.Id == a.Id)
				{
					return new List<GameObject>(archetypeDecks[i].cards);
				}
			}
			return new List<GameObject>();
		}

		/// <summary>
		/// Ignores the index and always returns an empty list.
		/// </summary>
		public List<GameObject> GetEnemyDeck(int i)
		{
			return new List<GameObject>();
		}

		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		protected override void Update()
		{
			base.Update();
			// The checks are ordered so each singleton and the player are tested before being
			// dereferenced; once the dungeon counts as completed, the step completes and destroys
			// itself.
			if (Singleton<FrontEnd>.Instance && Singleton<Session>.Instance && Singleton<Session>.Instance.Player && Singleton<Session>.Instance.Player.HasCompletedDungeon(dungeon))
			{
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				Destroy(gameObject);
			}
			if (SM.CurrentState == "SkipSunshine")
			{
				// Repeats every frame until faction 0 can play. Its first ally then passes and OK
				// advances the state machine.
				if (Game.Instance.GameManager.IsFactionReadyToPlayCard(0))
				{
					List<Combatant> allies = Game.Instance.GetAllies(0);
					Game.Instance.GameManager.OnCombatantPassed(allies[0], true);
					SM.SendEvent("OK");
				}
			}
		}

		/// <summary>
		/// Acts only on the ally at index combatant_i and leaves an out-of-range index with no
		/// effect. The slot counter also counts empty slots, so slot 1 means the second slot
		/// position. Every card except the one in that position is disabled.
		/// </summary>
		public void ForceCardPlay(int faction, int combatant_i)
		{
			List<Combatant> allies = Game.Instance.GetAllies(faction);
			for (int i = 0; i < allies.Count; i++)
			{
				if (i != combatant_i)
					continue;
				CombatantCardUI combatantCardUI = allies[i].CardUI;
				if (combatantCardUI)
				{
					int slot = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in combatantCardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							cardSlot.CardUI.Card.Disabled = (slot != 1);
						}
						slot++;
					}
				}
			}
		}

		/// <summary>
		/// Undoes ForceCardPlay for the chosen ally by enabling the card in every filled slot.
		/// </summary>
		public void FreeCardPlay(int faction, int combatant_i)
		{
			List<Combatant> allies = Game.Instance.GetAllies(faction);
			for (int i = 0; i < allies.Count; i++)
			{
				if (i != combatant_i)
					continue;
				CombatantCardUI combatantCardUI = allies[i].CardUI;
				if (combatantCardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in combatantCardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							cardSlot.CardUI.Card.Disabled = false;
						}
					}
				}
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "BeginFight")
			{
				// Sets the slot-1 card of ally 0 to speed "1" and that of ally 1 to "2", then
				// refreshes their appearance; these are the same slots ForceCardPlay leaves
				// playable.
				Game.Instance.CardUI.SwitchHeroButton.gameObject.SetActive(false);
				CombatantCardUI playerCardUI = Game.Instance.GetAllies(0)[0].CardUI;
				if (playerCardUI)
				{
					CombatantCardUI.CardSlot playerCardSlot = playerCardUI.CardSlots[1];
					if (playerCardSlot.CardUI && playerCardSlot.CardUI.Card)
					{
						playerCardSlot.CardUI.Card.CardSpeed = "1";
						playerCardSlot.CardUI.UpdateAppearance(true);
					}
				}
				playerCardUI = Game.Instance.GetAllies(0)[1].CardUI;
				if (playerCardUI)
				{
					CombatantCardUI.CardSlot playerCardSlot = playerCardUI.CardSlots[1];
					if (playerCardSlot.CardUI && playerCardSlot.CardUI.Card)
					{
						playerCardSlot.CardUI.Card.CardSpeed = "2";
						playerCardSlot.CardUI.UpdateAppearance(true);
					}
				}
			}
			else if (change.To == "ShowTimeLine")
			{
				Game.Instance.TimeLineUI.ForceToOnscreenPos();
				// Focus frame of 280 by 250 around the timeline background; the message's callback
				// is OnClickOk.
				CreateFocusIndicator(Game.Instance.TimeLineUI.BG.transform as RectTransform, new Vector2(280.0f, 250.0f));
				CreateNextMessageUI(OnClickOk);
			}
			else if (change.To == "PlayFirstCard")
			{
				DestroyFocusIndicator();
				CreateNextMessageUI();
				// Only ally 0 is restricted here; ally 1 is restricted on entering PlaySecondCard.
				ForceCardPlay(0, 0);
			}
			else if (change.To == "PlaySecondCard")
			{
				CreateNextMessageUI();
				ForceCardPlay(0, 1);
				// Relies on the CreateNextMessageUI call just above having set UIElementInstance.
				OnboardingMessageUI omUI = UIElementInstance.GetComponent<OnboardingMessageUI>();
				if(omUI)
				{
					// Picks the text key from the second ally's first element: Earth gives
					// "two_turn_earth", any other element gives "two_turn_water".
					string replacement = Game.Instance.GetAllies(0)[1].Elements[0] == Card.ECardElement.Earth ? "two_turn_earth" : "two_turn_water";
					omUI.MessageBody.text = omUI.MessageBody.text.Replace("two_turn", replacement);
				}
			}
			else if (change.To == "WaitForAction")
			{
				DestroyUIElement();
				FreeCardPlay(0, 0);
				FreeCardPlay(0, 1);
			}
			else if (change.To == "FrontEnd")
			{
				DestroyUIElement();
				DestroyTapHere();
			}
		}

		/// <summary>
		/// ShowTimeLine and ShowBattleProgress return true only in Inactive or BeginFight;
		/// AllowPerks, ShuffleCards and CanShowQuestScreen always return true.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (e == "AllowPerks")
			{
				return true;
			}
			if (e == "ShuffleCards")
			{
				return true;
			}
			if (e == "CanShowQuestScreen")
			{
				return true;
			}
			if (e == "ShowTimeLine" || e == "ShowBattleProgress")
			{
				if (SM.CurrentState == "Inactive" || SM.CurrentState == "BeginFight")
				{
					return true;
				}
			}
			return false;
		}
	}
}
