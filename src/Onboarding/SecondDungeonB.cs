/*
 * Scripted onboarding step for a two-enemy dungeon battle that moves a taunt from one enemy to the
 * other. It supplies a deck per enemy index, blocks perks and limits which cards are shown in each
 * state. PreIntro opens a conversation, and Intro locks and pulses the card in slot 1.
 * DragFirstCard unlocks that card and taunts the first enemy, and WaitForFirstCard adds a hidden
 * accuracy modifier to that enemy. EnemyMissed moves the taunt to the second enemy, and reaching
 * WaitForBattleOver through GiveDungeonRewards completes the step and queues RewardCard.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	public class SecondDungeonB : OnboardingStep, IOverrideDeck, IModifyPlayerCapabilities, ICardController
	{
		public List<GameObject> playerDeck;

		public List<GameObject> enemyDeck;

		public List<GameObject> secondEnemyDeck;

		public Card RewardCard;

		public Dungeon dungeon;

		public GameObject forceMissEffect;

		public GameObject tauntPrefab;

		public List<GameObject> GetPlayerDeck(Archetype a)
		{
			return playerDeck;
		}

		/// <summary>
		/// Index 0 gets enemyDeck; any other index, including a negative one, gets secondEnemyDeck.
		/// </summary>
		public List<GameObject> GetEnemyDeck(int i)
		{
			if (i == 0)
			{
				return enemyDeck;
			}
			return secondEnemyDeck;
		}

		public bool CanPerk()
		{
			return false;
		}

		public override bool SendEvent(string e)
		{
			if (e == "Map")
			{
				DisableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
			}
			if (Singleton<DungeonFlow>.Instance && Singleton<DungeonFlow>.Instance.Dungeon && dungeon && Singleton<DungeonFlow>.Instance.Dungeon.Id != dungeon.Id)
			{
				return false;
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		public bool CanShowCard(int i)
		{
			// In the four listed states only index 1 passes; every other state allows any index.
			if (SM.CurrentState == "DragFirstCard" || SM.CurrentState == "WaitForFirstCard" || SM.CurrentState == "Intro" || SM.CurrentState == "EnemyMissed")
			{
				return i == 1;
			}
			return true;
		}

		public bool CanShowCards()
		{
			if (SM.CurrentState == "PreIntro")
			{
				return false;
			}
			return true;
		}

		protected override void Update()
		{
			// The Intro message is created here rather than on the state change, once
			// ShouldShowCards(true) reports true; the null check on UIElementInstance stops it
			// from being recreated every frame.
			if (SM.CurrentState == "Intro" && UIElementInstance == null && Game.Instance.GameManager.ShouldShowCards(true))
			{
				CreateNextMessageUI(null);
			}
			base.Update();
		}

		private void BackToFrontEnd()
		{
			Singleton<DungeonCompletion>.Instance.gameObject.GetComponent<StateMachine>().SendEvent("Deactivate");
			SM.SendEvent("FrontEnd");
		}

		private void PulseNumbers(bool active)
		{
			if (active)
			{
				Combatant firstEnemy = Game.Instance.GetEnemies(0)[0];
				if (firstEnemy)
				{
					UIPulse speedPulse = firstEnemy.UI.Speed.gameObject.AddComponent<UIPulse>();
					speedPulse.MaxScale = 1.5f;
				}
			}
			else
			{
				Combatant firstEnemy = Game.Instance.GetEnemies(0)[0];
				if (firstEnemy)
				{
					UIPulse speedPulse = firstEnemy.UI.Speed.gameObject.GetComponent<UIPulse>();
					if (speedPulse)
					{
						speedPulse.Remove();
					}
				}
			}
		}

		protected override void LateUpdate()
		{
			base.LateUpdate();
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "PreIntro")
			{
				CreateNextConversation(OnClickOk);
			}
			else if (change.To == "Intro")
			{
				CombatantCardUI cardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (cardUI)
				{
					// slotIndex counts every slot, including empty ones, so the slot at position 1
					// is changed only if it holds a card.
					int slotIndex = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card && slotIndex == 1)
						{
							// Dragging is blocked, ForcePerk(false) is called on any
							// PerkActivator, and the first child of StatusIcons gets a pulse that
							// DragFirstCard later removes.
							cardSlot.CardUI.DisableDrag = true;
							PerkActivator perkActivator = cardSlot.CardUI.Card.GetComponent<PerkActivator>();
							if (perkActivator)
							{
								perkActivator.ForcePerk(false);
							}
							Transform child = cardSlot.CardUI.StatusIcons.transform.GetChild(0);
							child.gameObject.AddComponent<UIPulse>();
						}
						slotIndex++;
					}
				}
			}
			else if (change.To == "DragFirstCard")
			{
				CreateNextMessageUI(null);
				CombatantCardUI cardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (cardUI)
				{
					int slotIndex = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card && slotIndex == 1)
						{
							// Re-enables dragging of the card locked in Intro and removes the
							// pulse Intro put on its first status icon.
							cardSlot.CardUI.DisableDrag = false;
							Transform child = cardSlot.CardUI.StatusIcons.transform.GetChild(0);
							UIPulse statusPulse = child.gameObject.GetComponent<UIPulse>();
							statusPulse.Remove();
						}
						slotIndex++;
					}
				}
				Combatant firstEnemy = Game.Instance.GetEnemies(0)[0];
				if (firstEnemy)
				{
					// The taunt instance is parented to the enemy before OnEffectAdded registers
					// it; the accuracy object and the second enemy's taunt use the same order.
					GameObject tauntObject = Object.Instantiate(tauntPrefab);
					tauntObject.transform.parent = firstEnemy.transform;
					firstEnemy.OnEffectAdded(tauntObject);
				}
			}
			else if (change.To == "WaitForFirstCard")
			{
				PulseNumbers(false);
				DestroyUIElement();
				CombatantCardUI cardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (cardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							// Every slot holding a card is re-enabled here, not only slot 1, and
							// any pulse on its speed text is removed.
							cardSlot.CardUI.Card.Disabled = false;
							UIPulse speedPulse = cardSlot.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
							if (speedPulse)
							{
								speedPulse.Remove();
							}
						}
					}
				}
				Combatant firstEnemy = Game.Instance.GetEnemies(0)[0];
				if (firstEnemy)
				{
					GameObject forceMissObject = Object.Instantiate(forceMissEffect);
					AccuracyModifier accuracyModifier = forceMissObject.GetComponent<AccuracyModifier>();
					// The modifier is computed at levels 0, 0 and marked Hidden before it is
					// parented to the first enemy and registered.
					accuracyModifier.ComputeLevelValues(0, 0);
					accuracyModifier.Hidden = true;
					forceMissObject.transform.parent = firstEnemy.transform;
					firstEnemy.OnEffectAdded(forceMissObject);
				}
			}
			else if (change.To == "EnemyMissed")
			{
				Combatant enemy = Game.Instance.GetEnemies(0)[0];
				if (enemy)
				{
					// Only the first active Taunt is removed, first through OnEffectRemoved and
					// then by destroying its object; a new taunt then goes to the enemy at index
					// 1.
					List<Taunt> activeTaunts = enemy.GetActiveEffectsOfType<Taunt>(false);
					if (activeTaunts.Count > 0)
					{
						enemy.OnEffectRemoved(activeTaunts[0]);
						Object.Destroy(activeTaunts[0].gameObject);
					}
				}
				enemy = Game.Instance.GetEnemies(0)[1];
				if (enemy)
				{
					GameObject tauntObject = Object.Instantiate(tauntPrefab);
					tauntObject.transform.parent = enemy.transform;
					enemy.OnEffectAdded(tauntObject);
				}
				CreateNextMessageUI(null);
			}
			else if (change.To == "WaitForBattleOver")
			{
				// Completion and the reward depend on the GiveDungeonRewards trigger, while the
				// message element is destroyed on any entry into WaitForBattleOver.
				if (change.EventTrigger == "GiveDungeonRewards")
				{
					SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
					Singleton<ReceivedRewardsManager>.Instance.AddCardReward("dungeon", RewardCard);
				}
				DestroyUIElement();
			}
			else if (change.To == "Outro")
			{
				// The conversation's callback, BackToFrontEnd, sends Deactivate to
				// DungeonCompletion's StateMachine and then FrontEnd to SM.
				CreateNextConversation(BackToFrontEnd);
				Game.Instance.completionUI.tapToContinue.SetActive(false);
			}
			else if (change.To == "Finished")
			{
				Object.Destroy(base.gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			if (e == "ShowBattleProgress" && UIElementInstance)
			{
				return true;
			}
			if (e == "ShuffleCards")
			{
				return true;
			}
			if (e == "FixEnemyCardOrder")
			{
				return true;
			}
			if (e == "ShowWeaknesses")
			{
				return true;
			}
			if (e == "AllowQuitDungeon")
			{
				return true;
			}
			return false;
		}
	}
}
