using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	/// <summary>
	/// Scripted battle against two enemies: taunt moves from the first enemy to the second, and the
	/// first enemy is forced to miss.
	/// </summary>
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
		/// Index 0 uses enemyDeck; every other index uses secondEnemyDeck.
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
			// Events from a different running dungeon are refused; the check is skipped if either
			// dungeon is missing.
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
			// Slot 1 is the only card shown from the intro until the enemy has missed.
			if (SM.CurrentState == "DragFirstCard" || SM.CurrentState == "WaitForFirstCard" || SM.CurrentState == "Intro" || SM.CurrentState == "EnemyMissed")
			{
				return i == 1;
			}
			return true;
		}

		public bool CanShowCards()
		{
			// No cards are shown while the pre-intro conversation is open.
			if (SM.CurrentState == "PreIntro")
			{
				return false;
			}
			return true;
		}

		protected override void Update()
		{
			// The intro message waits until the game is ready to show cards and no message is
			// already up, so it is created once.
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
				Combatant combatant = Game.Instance.GetEnemies(0)[0];
				if ((bool)combatant)
				{
					UIPulse uIPulse = combatant.UI.Speed.gameObject.AddComponent<UIPulse>();
					uIPulse.MaxScale = 1.5f;
				}
			}
			else
			{
				Combatant combatant2 = Game.Instance.GetEnemies(0)[0];
				if ((bool)combatant2)
				{
					UIPulse component = combatant2.UI.Speed.gameObject.GetComponent<UIPulse>();
					if ((bool)component)
					{
						component.Remove();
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
				if ((bool)cardUI)
				{
					int num = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						// Only the card in slot 1 is locked, kept from perking and marked with a
						// pulse on its first status icon; slots without a card still advance the
						// counter.
						if ((bool)cardSlot.CardUI && (bool)cardSlot.CardUI.Card && num == 1)
						{
							cardSlot.CardUI.DisableDrag = true;
							PerkActivator component = cardSlot.CardUI.Card.GetComponent<PerkActivator>();
							if ((bool)component)
							{
								component.ForcePerk(false);
							}
							// Assumes the status icons have at least one child.
							Transform child = cardSlot.CardUI.StatusIcons.transform.GetChild(0);
							child.gameObject.AddComponent<UIPulse>();
						}
						num++;
					}
				}
			}
			else if (change.To == "DragFirstCard")
			{
				CreateNextMessageUI(null);
				CombatantCardUI cardUI2 = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if ((bool)cardUI2)
				{
					int num2 = 0;
					foreach (CombatantCardUI.CardSlot cardSlot2 in cardUI2.CardSlots)
					{
						if ((bool)cardSlot2.CardUI && (bool)cardSlot2.CardUI.Card && num2 == 1)
						{
							// Undoes the intro lock on slot 1; the pulse added there must still
							// exist, because it is removed without a null check.
							cardSlot2.CardUI.DisableDrag = false;
							Transform child2 = cardSlot2.CardUI.StatusIcons.transform.GetChild(0);
							UIPulse component2 = child2.gameObject.GetComponent<UIPulse>();
							component2.Remove();
						}
						num2++;
					}
				}
				Combatant combatant = Game.Instance.GetEnemies(0)[0];
				if ((bool)combatant)
				{
					// The first enemy is given a taunt effect.
					GameObject gameObject = Object.Instantiate(tauntPrefab);
					gameObject.transform.parent = combatant.transform;
					combatant.OnEffectAdded(gameObject);
				}
			}
			else if (change.To == "WaitForFirstCard")
			{
				PulseNumbers(false);
				DestroyUIElement();
				CombatantCardUI cardUI3 = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if ((bool)cardUI3)
				{
					foreach (CombatantCardUI.CardSlot cardSlot3 in cardUI3.CardSlots)
					{
						if ((bool)cardSlot3.CardUI && (bool)cardSlot3.CardUI.Card)
						{
							cardSlot3.CardUI.Card.Disabled = false;
							UIPulse component3 = cardSlot3.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
							if ((bool)component3)
							{
								component3.Remove();
							}
						}
					}
				}
				Combatant combatant2 = Game.Instance.GetEnemies(0)[0];
				if ((bool)combatant2)
				{
					// A hidden accuracy effect on the first enemy makes its attack miss, which
					// leads to EnemyMissed.
					GameObject gameObject2 = Object.Instantiate(forceMissEffect);
					AccuracyModifier component4 = gameObject2.GetComponent<AccuracyModifier>();
					component4.ComputeLevelValues(0, 0);
					component4.Hidden = true;
					gameObject2.transform.parent = combatant2.transform;
					combatant2.OnEffectAdded(gameObject2);
				}
			}
			else if (change.To == "EnemyMissed")
			{
				Combatant combatant3 = Game.Instance.GetEnemies(0)[0];
				if ((bool)combatant3)
				{
					// The taunt moves from the first enemy to the second. OnEffectRemoved is
					// called before Destroy so the combatant drops the effect while its object
					// still exists.
					List<Taunt> activeEffectsOfType = combatant3.GetActiveEffectsOfType<Taunt>(false);
					if (activeEffectsOfType.Count > 0)
					{
						combatant3.OnEffectRemoved(activeEffectsOfType[0]);
						Object.Destroy(activeEffectsOfType[0].gameObject);
					}
				}
				// Assumes a second enemy exists in list 0; fewer entries throw here.
				combatant3 = Game.Instance.GetEnemies(0)[1];
				if ((bool)combatant3)
				{
					GameObject gameObject3 = Object.Instantiate(tauntPrefab);
					gameObject3.transform.parent = combatant3.transform;
					combatant3.OnEffectAdded(gameObject3);
				}
				CreateNextMessageUI(null);
			}
			else if (change.To == "WaitForBattleOver")
			{
				if (change.EventTrigger == "GiveDungeonRewards")
				{
					// Completion is recorded before the reward is queued, and only when
					// GiveDungeonRewards ends the battle.
					SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
					Singleton<ReceivedRewardsManager>.Instance.AddCardReward("dungeon", RewardCard);
				}
				DestroyUIElement();
			}
			else if (change.To == "Outro")
			{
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
			if (e == "ShowBattleProgress" && (bool)UIElementInstance)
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
