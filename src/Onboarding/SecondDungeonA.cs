/*
 * Scripted onboarding step for one dungeon battle: it supplies fixed decks, blocks perks and
 * drives tutorial UI from state changes. Events are dropped when another dungeon is running, and
 * otherwise forwarded to SM if it has a matching transition. Entering DragFirstCard shows a
 * message and pulses the first enemy's speed display, and WaitForFirstCard undoes both. Reaching
 * WaitForBattleOver through GiveDungeonRewards queues RewardCards and completes the step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	public class SecondDungeonA : OnboardingStep, IOverrideDeck, IModifyPlayerCapabilities, ICardController
	{
		public List<GameObject> playerDeck;

		public List<GameObject> enemyDeck;

		public List<Card> RewardCards;

		public Dungeon dungeon;

		/// <summary>
		/// Ignores the archetype argument, so every hero gets the same playerDeck.
		/// </summary>
		public List<GameObject> GetPlayerDeck(Archetype a)
		{
			return playerDeck;
		}

		public List<GameObject> GetEnemyDeck(int i)
		{
			return enemyDeck;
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
			// Events are refused only when all three references are set and the Ids differ; if no
			// dungeon is running or dungeon is unassigned, the check is skipped and the event goes
			// on to SM.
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

		protected override void Update()
		{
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

		public bool CanShowCards()
		{
			return true;
		}

		public bool CanShowCard(int i)
		{
			// In DragFirstCard only index 1 passes; any other state allows every index.
			if (SM.CurrentState == "DragFirstCard")
			{
				return i == 1;
			}
			return true;
		}

		protected override void LateUpdate()
		{
			base.LateUpdate();
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "DragFirstCard")
			{
				CreateNextMessageUI(null);
				HideExtraUIElements();
				// Invoke calls ShowExtraUIElements by name after one second, so the elements
				// hidden on the line above come back then.
				Invoke("ShowExtraUIElements", 1f);
				PulseNumbers(true);
			}
			else if (change.To == "WaitForFirstCard")
			{
				PulseNumbers(false);
				DestroyUIElement();
			}
			else if (change.To == "AfterFirstCard")
			{
				CreateNextMessageUI(null);
			}
			else if (change.To == "WaitForBattleOver")
			{
				DestroyUIElement();
				// Rewards and completion happen only when GiveDungeonRewards triggered the
				// transition, not on other ways into WaitForBattleOver.
				if (change.EventTrigger == "GiveDungeonRewards")
				{
					foreach (Card rewardCard in RewardCards)
					{
						Singleton<ReceivedRewardsManager>.Instance.AddCardReward("dungeon", rewardCard);
					}
					SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				}
			}
			else if (change.To == "Outro")
			{
				CreateNextMessageUI(BackToFrontEnd);
				Game.Instance.completionUI.tapToContinue.SetActive(false);
			}
			else if (change.To == "Finished")
			{
				UnityEngine.Object.Destroy(base.gameObject);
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
