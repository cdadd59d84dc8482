/*
 * Runs a scripted first dungeon as an onboarding step. A state machine (SM) moves through named
 * states, and OnStateMachineStateChange reacts to each new state by setting up the dungeon,
 * showing conversations or messages, and pulsing or disabling card UI. Through its interfaces the
 * step supplies the player's fixed deck and an empty enemy deck, blocks perks, and hides cards, or
 * all but one card, depending on the current state. Update keeps adding speed-text pulses in
 * DragSecondCard and FinishHim, so cards that appear after the state is entered still pulse.
 * NeedsToComplete answers true for a fixed set of event names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Timeline;

namespace Onboarding {
	public class ElementalFirstDungeon : OnboardingStep, IOverrideDeck, IModifyPlayerCapabilities, ICardController {
		
		/// <summary>
		/// Resolved through ConfigResourceConverter on deserialisation; its Id and sceneName are
		/// read when GoToBattle is entered.
		/// </summary>
		[JsonProperty("dungeonSequence"), JsonConverter(typeof (ConfigResourceConverter))]		
		public DungeonSequence dungeonSequence;
		
		[JsonProperty("dungeon"), JsonConverter(typeof (ConfigResourceConverter))]		
		public Dungeon dungeon;
		
		public GameObject amethystIntroBackground;
		private GameObject amethystIntroBackgroundInstance;
		
		public Card RewardCard;
		/// <summary>
		/// Returned unchanged for every archetype, so any hero plays this same deck.
		/// </summary>
		public List<GameObject> deck;
		
		public List<GameObject> GetPlayerDeck(Archetype a) {
			return deck;
		}

		public List<GameObject> GetEnemyDeck(int i) {
			return new List<GameObject>();
		}
		
		public bool CanPerk() {
			return false;
		}
		
		/// <summary>
		/// Cards stay hidden during GoToBattle and Intro, and while a LetterBox exists and is not
		/// fully off. When no LetterBox exists, the second check passes.
		/// </summary>
		public bool CanShowCards() {
			if (SM.CurrentState == "GoToBattle" || SM.CurrentState == "Intro")
				return false;
			if (Singleton<LetterBox>.Instance && !Singleton<LetterBox>.Instance.IsFullyOff())
				return false;
			return true;
		}
		
		/// <summary>
		/// In the four drag and wait states only index 1 is shown, so the player sees a single
		/// card. In every other state all indices show.
		/// </summary>
		public bool CanShowCard(int i) {
			if (SM.CurrentState == "DragFirstCard" || SM.CurrentState == "WaitForFirstCard" || SM.CurrentState == "DragSecondCard" || SM.CurrentState == "WaitForSecondCard")
				return i == 1;
			return true;
		}
		
		/// <summary>
		/// Forwards only events that the current state can take, and returns false otherwise so the
		/// caller knows the event was ignored.
		/// </summary>
		public override bool SendEvent (string e)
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
			
			// Checked every frame, so a card dealt after DragSecondCard began still gets a pulse.
			// The GetComponent check keeps pulses from stacking.
			if (SM.CurrentState== "DragSecondCard")
			{
				var cardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (cardUI)
				{
					// j counts every slot, empty ones included, so j == 1 means the second slot
					// position, not the second filled card.
					int j = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							if (j == 1)
							{
								var p = cardSlot.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
								if (p == null)
								{
									p = cardSlot.CardUI.SpeedText.gameObject.AddComponent<UIPulse>();
									p.MaxScale = 1.5f;
								}
								
							}
						}
						j++;
					}
				}
			}
			
			// Same per-frame pulse as above, but applied to every filled slot rather than only
			// slot 1.
			if (SM.CurrentState == "FinishHim")
			{
				var cardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (cardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							{
								var p = cardSlot.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
								if (p == null)
								{
									p = cardSlot.CardUI.SpeedText.gameObject.AddComponent<UIPulse>();
									p.MaxScale = 1.5f;
								}
								
							}
						}
					}
				}
			}
			
		}
		
		/// <summary>
		/// Callback for the outro conversation: it deactivates the DungeonCompletion state machine,
		/// then destroys this step's object.
		/// </summary>
		void BackToFrontEnd()
		{
			StateMachine state = Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>();
			state.SendEvent("Deactivate");
			UnityEngine.Object.Destroy(gameObject);
			
		}
		
		/// <summary>
		/// Adds or removes a pulse on the speed display of the first enemy in group 0. Passing true
		/// adds the pulse, and false removes it.
		/// </summary>
		void PulseNumbers(bool active)
		{
			if (active)
			{
				var enemy = Game.Instance.GetEnemies(0)[0];
				if (enemy)
				{
					UIPulse p = enemy.UI.Speed.gameObject.AddComponent<UIPulse>();
					p.MaxScale = 1.5f;
				}

			}
			else
			{
				var enemy = Game.Instance.GetEnemies(0)[0];
				if (enemy)
				{
					var p = enemy.UI.Speed.gameObject.GetComponent<UIPulse>();
					if (p)
					{
						p.Remove();
					}
				}	
			}
		}
		
		protected override void LateUpdate() {
			base.LateUpdate();
		}
		
		void DelayedShowNextMessage() {
			CreateNextMessageUI();
		}

		/* This waits while the black banners are animating on, and then displays the next message */
		void DelayedIntro() {
			CreateNextMessageUI();
			// Extra UI is hidden now and shown again one second later. The Invoke calls use the
			// method name as a string, so renaming ShowExtraUIElements breaks them without a
			// compile error.
			HideExtraUIElements();

			/* Need to wait slightly longer because the banners have delayed coroutines before they show up */
			Invoke("ShowExtraUIElements", 1f);
		}
		
		public override void OnStateMachineStateChange(StateMachine.StateChange change) {
			base.OnStateMachineStateChange(change);
			
			if (change.To == "GoToBattle")
			{
				// Marks the location as introduced, then sets DungeonFlow's dungeon, sequence,
				// scene, campaign mode and a one-member team of the current archetype. All of
				// these are set before StartDungeon(0) is called.
				Singleton<Session>.Instance.Player.OnLocationIntroduced(dungeonSequence.Id);
				Singleton<DungeonFlow>.Instance.Dungeon = dungeon;
				Singleton<DungeonFlow>.Instance.DungeonSequence = dungeonSequence;
				Singleton<DungeonFlow>.Instance.SceneName = dungeonSequence.sceneName;
				Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Campaign;
				Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(1);
				Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(Singleton<Session>.Instance.Player.CurrentArchetype, false);
				Singleton<DungeonFlow>.Instance.StartDungeon(0);
			}
			else if (change.To == "AmethystIntro")
			{ 
				if (Game.Instance.MainCanvas != null && amethystIntroBackground != null)
				{	
					// The background is optional and is created only when both the canvas and the
					// prefab exist. Passing false keeps its local layout under the onboarding
					// layer.
					amethystIntroBackgroundInstance = Instantiate(amethystIntroBackground);
					amethystIntroBackgroundInstance.transform.SetParent(Game.Instance.OnboardingUILayer, false);
				}
				// When the conversation ends, the background is removed, and the game connects to
				// the scene and begins loading.
				CreateNextConversation(delegate {
					if (amethystIntroBackgroundInstance != null)
						Destroy(amethystIntroBackgroundInstance);
					
					Game.Instance.ConnectToScene();
					Singleton<AsyncLevelLoader>.Instance.BeginGame();
				});
			}
			else if (change.To == "Intro")
			{
				CreateNextConversation(OnClickOk);
				Singleton<Session>.Instance.CheckForSocialAccountProgress();
			}
			else if (change.To == "DragFirstCard")
			{
				// Waits 2 seconds before DelayedIntro shows the first drag message.
				Invoke("DelayedIntro", 2f);
			}
			else if (change.To == "DragSecondCard")
			{
				CreateNextMessageUI();
				HideExtraUIElements();

				/* Need to wait slightly longer because the banners have delayed coroutines before they show up */
				Invoke("ShowExtraUIElements", 1f);
				
				// Enemy speed pulses on. In the loop below, only the card in slot position 1 is
				// enabled and pulsed, and every other filled card is disabled.
				PulseNumbers(true);
				
				var cardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (cardUI)
				{
					int j = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							if (j == 1)
							{
								cardSlot.CardUI.Card.Disabled = false;
								var p = cardSlot.CardUI.SpeedText.gameObject.AddComponent<UIPulse>();
								p.MaxScale = 1.5f;
								
							}
							else
							{
								cardSlot.CardUI.Card.Disabled = true;
							}
						}
						j++;
					}
				}
			}
			else if (change.To == "WaitForFirstCard" || change.To == "WaitForSecondCard" || change.To == "WaitForBattleOver")
			{
				// Entering any wait state clears the enemy pulse, all card speed pulses and the
				// current message.
				PulseNumbers(false);
				var cardUI = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (cardUI)
				{
					foreach (CombatantCardUI.CardSlot cardSlot in cardUI.CardSlots)
					{
						if (cardSlot.CardUI && cardSlot.CardUI.Card)
						{
							RemovePulse(cardSlot.CardUI.SpeedText.gameObject);
						}
					}
				}
				DestroyUIElement();
			}
			else if (change.To == "FinishHim")
			{
				PulseNumbers(true);
				CreateNextMessageUI();
			}
			else if (change.To == "GiveDungeonRewards")
			{
				// The step is recorded as complete here, before the outro, and the reward card is
				// queued under "dungeon".
				OnboardingManager.Instance.CompleteStep(this);
				ReceivedRewardsManager.Instance.AddCardReward("dungeon", RewardCard);
			}
			else if (change.To == "Outro")
			{
				// Hides the completion screen's tap-to-continue; BackToFrontEnd runs when the
				// outro conversation ends.
				Game.Instance.completionUI.tapToContinue.SetActive(false);
				
				CreateNextConversation(BackToFrontEnd);
			}
			else if (change.To == "Finished")
			{
			}
		}
		
		/// <summary>
		/// Returns true for five fixed event names in every state.
		/// </summary>
		public override bool NeedsToComplete(string e) {

			if (e == "ShowBattleProgress")
				return true;
			
			if (e == "ShowStars")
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
