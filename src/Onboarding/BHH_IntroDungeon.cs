/*
 * Drives the scripted intro battle. It configures DungeonFlow with the set dungeon and sequence
 * and plays an intro cutscene. It then guides the player through dragging one card, the timeline,
 * defence, fighting and limit break by enabling or disabling cards in the first active member's
 * slots. The deck overrides give the player sunshineDeck and give enemies spyderDeck only in room
 * 2. On GiveDungeonRewards it resets game speed, plays the closing cutscene, completes the step
 * and destroys itself.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	public class BHH_IntroDungeon : OnboardingStep, IOverrideDeck
	{
		[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
		public DungeonSequence dungeonSequence;

		/// <summary>
		/// The new modifier hides an inherited dungeon member; this field is the one assigned to
		/// DungeonFlow.
		/// </summary>
		[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
		[SerializeField]
		private new Dungeon dungeon;

		[SerializeField]
		private ArchetypeAbility trait;

		[SerializeField]
		List<GameObject> spyderDeck;
		[SerializeField]
		List<GameObject> sunshineDeck;

		/// <summary>
		/// Ignores the archetype and returns the field's own list rather than a copy.
		/// </summary>
		public List<GameObject> GetPlayerDeck(Archetype a)
		{
			return sunshineDeck;
		}

		/// <summary>
		/// Room number 2 gets spyderDeck; every other room gets an empty list, and the index is
		/// ignored.
		/// </summary>
		public List<GameObject> GetEnemyDeck(int i)
		{
			if (Singleton<DungeonFlow>.Instance.CurrentRoomNumber == 2)
			{
				return spyderDeck;
			}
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

		/// <summary>
		/// Invoked 2 s after entering DragFirstCard. If the state has moved on by then, the message
		/// is advanced and removed at once instead of being left on screen.
		/// </summary>
		void DelayedIntro()
		{

			if (SM.CurrentState == "DragFirstCard")
			{
				CreateNextMessageUI();
				// Extra UI is hidden and brought back 1 s later.
				HideExtraUIElements();
				Invoke("ShowExtraUIElements", 1.0f);
			}
			else
			{
				CreateNextMessageUI();
				DestroyUIElement();
			}
		}

		protected override void Update()
		{
			base.Update();
			// Every card is disabled again on each frame of LimitBreak, so any card that appears
			// in a slot during that state becomes unplayable within a frame.
			if (SM.CurrentState == "LimitBreak")
			{
				CombatantCardUI playerCardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (playerCardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in playerCardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							cardSlot.CardUI.Card.Disabled = true;
						}
					}
				}
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "GoToBattle")
			{
				// DungeonFlow is fully set up, with a one-member team using the current archetype,
				// before StartDungeon(0). Ambient music is muted here and restored when the intro
				// cutscene ends.
				Singleton<Session>.Instance.Player.OnLocationIntroduced(dungeonSequence.Id);
				Singleton<MusicManager>.Instance.SetAmbientVolume(0);
				Singleton<DungeonFlow>.Instance.Dungeon = this.dungeon;
				Singleton<DungeonFlow>.Instance.DungeonSequence = dungeonSequence;
				Singleton<DungeonFlow>.Instance.SceneName = dungeonSequence.sceneName;
				Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Campaign;
				Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(1);
				Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(Singleton<Session>.Instance.Player.CurrentArchetype, false);
				Singleton<DungeonFlow>.Instance.StartDungeon(0);
			}
			else if (change.To == "IntroCutscene")
			{
				PlayCutscene(0, () =>
				{
					Singleton<AsyncLevelLoader>.Instance.BeginGame();
					Singleton<MusicManager>.Instance.SetAmbientVolume(1.0f);
				});
			}
			else if (change.To == "DragFirstCard")
			{
				Invoke("DelayedIntro", 2.0f);
				// The slot counter includes empty slots, so only the card in the second slot
				// position stays enabled. Limit-break content stays hidden until the LimitBreak
				// state.
				CombatantCardUI playerCardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (playerCardUI)
				{
					int slot = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in playerCardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card && slot == 1)
						{
							cardSlot.CardUI.Card.Disabled = false;
						}
						else if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							cardSlot.CardUI.Card.Disabled = true;
						}
						slot++;
					}
					playerCardUI.LimitBreakContent.SetActive(false);
				}
			}
			else if (change.To == "Timeline")
			{
				CreateNextMessageUI(OnClickOk);
				if (Game.Instance.TimeLineUI)
				{
					// This pulse is removed again on entering WaitForFirstCard.
					Game.Instance.TimeLineUI.gameObject.AddComponent<UIPulse>();
				}
			}
			else if (change.To == "WaitForFirstCard")
			{
				if (Game.Instance.TimeLineUI)
				{
					UIPulse pulse = Game.Instance.TimeLineUI.gameObject.GetComponent<UIPulse>();
					if (pulse)
					{
						pulse.Remove();
					}
				}
				CombatantCardUI playerCardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (playerCardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in playerCardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							cardSlot.CardUI.Card.Disabled = false;
							// Each card is re-enabled and the pulse on its speed text is removed.
							RemovePulse(cardSlot.CardUI.SpeedText.gameObject);
						}
					}
				}
				DestroyUIElement();
			}
			else if (change.To == "Defence")
			{
				CreateNextMessageUI();
			}
			else if (change.To == "Fight")
			{
				CombatantCardUI playerCardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (playerCardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in playerCardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							cardSlot.CardUI.Card.Disabled = false;
							RemovePulse(cardSlot.CardUI.SpeedText.gameObject);
						}
					}
				}
				DestroyUIElement();
			}
			else if (change.To == "LimitBreak")
			{
				CombatantCardUI playerCardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (playerCardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in playerCardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							cardSlot.CardUI.Card.Disabled = true;
						}
					}
					// Shows the limit-break content and points at its charge fill; the limit-break
					// card's Charge is then set to 1.0.
					playerCardUI.LimitBreakContent.SetActive(true);
					CreateTapHere(playerCardUI.LimitBreakChargeFill.gameObject);
				}
				CreateNextMessageUI();
				Charge c = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.LimitBreakCard.GetComponent<Charge>();
				c.Value = 1.0f;
			}
			else if (change.To == "WaitForBattleOver")
			{
				DestroyUIElement();
				DestroyTapHere();
				CombatantCardUI playerCardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (playerCardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in playerCardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							cardSlot.CardUI.Card.Disabled = false;
						}
					}
				}
				// The count check covers an empty ally list; DamageCharge is set to 1.0 only when
				// the component exists.
				List<Combatant> allies = Game.Instance.GetAllies(0);
				if (allies.Count > 0 && allies[0].LimitBreakCard)
				{
					DamageCharge dc = allies[0].LimitBreakCard.GetComponent<DamageCharge>();
					if (dc)
					{
						dc.Value = 1.0f;
					}
				}
			}
			else if (change.To == "GiveDungeonRewards")
			{
				// Both speeds are reset to 1.0 before DestroyStuff and the closing cutscene; the
				// cutscene callback deactivates the DungeonCompletion state machine.
				Game.Instance.GameSpeed = 1.0f;
				Game.Instance.DebugGameSpeed = 1.0f;
				Game.Instance.DestroyStuff();
				PlayCutscene(1, () =>
				{
					Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
				});
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				Destroy(gameObject);
			}
		}

		/// <summary>
		/// PauseGame returns true only in Timeline and ShowLimitBreak in every state except
		/// LimitBreak; the other listed names always return true.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (e == "ShuffleCards")
			{
				return true;
			}
			if (e == "AllowCompletionScreen")
			{
				return true;
			}
			if (e == "ShowBattleProgress")
			{
				return true;
			}
			if (e == "AllowPerks")
			{
				return true;
			}
			if (e == "PauseGame")
			{
				if (SM.CurrentState == "Timeline")
				{
					return true;
				}
			}
			if (e == "ShowTimeLine")
			{
				return true;
			}
			if (e == "ShowLimitBreak")
			{
				if (SM.CurrentState != "LimitBreak")
				{
					return true;
				}
			}
			return false;
		}
	}
}
