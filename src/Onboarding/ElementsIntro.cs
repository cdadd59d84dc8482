/*
 * Runs a short elements tutorial inside a battle. It supplies a fixed deck built from the
 * configured Card components and an empty enemy deck. On each state change it shows a UI prefab,
 * conversations or messages. In DragCard only slot 1 is shown and made draggable; Outro re-enables
 * every filled card. On reaching Finished, the step completes and destroys its object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Timeline;

namespace Onboarding {
	public class ElementsIntro : OnboardingStep, IOverrideDeck, ICardController {
		
		public List<Card> deck;

		public GameObject ElementsIntroUIPrefab;
		private GameObject ElementsIntroUI;
		
		/// <summary>
		/// Builds a new list of the cards' GameObjects on each call, the same for every archetype.
		/// </summary>
		public List<GameObject> GetPlayerDeck(Archetype a) {
			List<GameObject> ret = new List<GameObject>();
			foreach (Card card in deck) {
				ret.Add(card.gameObject);
			}
			return ret;
		}

		public List<GameObject> GetEnemyDeck(int i) {
			return new List<GameObject>();
		}
		
		/// <summary>
		/// During DragCard only index 1 may be shown; other states show every index.
		/// </summary>
		public bool CanShowCard(int i) {
			if (SM.CurrentState == "DragCard" && i != 1)
				return false;
			return true;
		}
		
		public bool CanShowCards() {
			if (SM.CurrentState == "Intro" || SM.CurrentState == "BreeIntro")
				return false;
			return true;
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
		}
		
		public override void OnStateMachineStateChange(StateMachine.StateChange change) {
			base.OnStateMachineStateChange(change);
			
			if (change.To == "Intro")
			{
				// The instance is kept so that DragCard can destroy it.
				ElementsIntroUI = Instantiate(ElementsIntroUIPrefab);
				ElementsIntroUI.transform.SetParent(Game.Instance.OnboardingUILayer, false);
				CreateNextConversation(OnClickOk);
			}
			else if (change.To == "DragCard")
			{
				Destroy(ElementsIntroUI);
				DestroyUIElement();
				CreateNextMessageUI();
				
				var cardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (cardUI)
				{
					// j counts empty slots too, so only the card at the second slot position is
					// enabled and made draggable. Other cards are left as they are.
					int j = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							if (j == 1)
							{
								cardSlot.CardUI.Card.Disabled = false;
								cardSlot.CardUI.DisableDrag = false;
							}
						}
						j++;
					}
				}
				
				var enemy = Game.Instance.GetEnemies(0)[0];
				if (enemy)
				{

				}
			}
			else if (change.To == "WaitForCard")
			{
				DestroyUIElement();
			}
			else if (change.To == "Outro")
			{
				CreateNextMessageUI();
				var cardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (cardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							cardSlot.CardUI.Card.Disabled = false;
						}
					}
				}
			}
			else if (change.To == "WaitForFirstRound")
			{
				DestroyUIElement();
			}
			else if (change.To == "BreeIntro")
			{
				
				// The count check lets BreeIntro proceed when there are no enemies, skipping the
				// intro animation.
				var enemies = Game.Instance.GetEnemies(0);
				if (enemies.Count > 0)
				{
					enemies[0].Performer.DoIntro();
				}
				
				CreateNextConversation(OnClickOk);
			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();
				OnboardingManager.Instance.CompleteStep(this);
				Destroy(gameObject);
			}
		}
		
		public override bool NeedsToComplete(string e) {

			// ShowBattleProgress is held only while a message UI instance exists.
			if (e == "ShowBattleProgress" && UIElementInstance)
				return true;
			
			if (e == "ShuffleCards")
				return true;
			
			if (e == "ShowWeaknesses")
				return true;
			
			if (e == "AllowQuitDungeon")
				return true;
			
			return false;
		}
	}
	
}
