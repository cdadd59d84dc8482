/*
 * Shows a conversation about the player's latest SSR card and then ends the step. Entering Intro
 * opens conversation 0, whose OK runs OnClickOk. OnClickOk sends Finish when there is no SSR or it
 * has no RelevantSRConfigId. The SRLowLevel, SREquipped and CanMerge states each show their own
 * conversation, which sends Finish on OK. Finished removes the UI, completes the step and destroys
 * the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Onboarding
{
	public class LegendaryIntro : OnboardingStep
	{
		/// <summary>
		/// Ordinals match the conversation indices used below: 0 for Intro, 1 for SREquipped, 2 for
		/// SRLowLevel and 3 for CanMerge.
		/// </summary>
		private enum EConversationState
		{
			LegendaryReceived,
			SREquipped,
			SRLowLevel,
			CanMerge,
			Invalid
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

		protected override void OnClickOk()
		{
			Card latestSSR = Singleton<Session>.Instance.Player.GetLatestSSR();
			if (latestSSR == null || latestSSR.RelevantSRConfigId == null)
			{
				SM.SendEvent("Finish");
				return;
			}
			Card card = null;
			if (card != null)
			{
				if (card.EvolutionLevel < 2)
				{
					SM.SendEvent("SRLowLevel");
					return;
				}
				List<Card> cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
				if (cardsInDecks.Contains(card))
				{
					SM.SendEvent("SREquipped");
				}
				else
				{
					SM.SendEvent("CanMerge");
				}
			}
			else
			{
				SM.SendEvent("Finish");
			}
		}

		private void OpenMergeUI()
		{
			if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive")
			{
				Singleton<CardOpeningUI>.Instance.SM.SendEvent("Deactivate");
			}
			if (SingletonConfig<Shop>.Instance && SingletonConfig<Shop>.Instance.SM.CurrentState == "ShopOpen")
			{
				SingletonConfig<Shop>.Instance.SM.SendEvent("Close");
			}
			if (SingletonConfig<GuildWarController>.Instance != null && SingletonConfig<GuildWarController>.Instance.IsEventPopUpActive())
			{
				SingletonConfig<GuildWarController>.Instance.DeactivateEventPopUpAndRewardWheel();
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			// Every state except Intro is handled here and returns early; only Intro falls through
			// to the code after this block.
			if (!(change.To == "Intro"))
			{
				if (change.To == "SRLowLevel")
				{
					CreateConversationUI(2, delegate
					{
						SM.SendEvent("Finish");
					});
				}
				else if (change.To == "SREquipped")
				{
					CreateConversationUI(1, delegate
					{
						SM.SendEvent("Finish");
					});
				}
				else if (change.To == "CanMerge")
				{
					CreateConversationUI(3, delegate
					{
						SM.SendEvent("Finish");
					});
				}
				else if (change.To == "Finished")
				{
					DestroyUIElement();
					SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
					UnityEngine.Object.Destroy(base.gameObject);
				}
				return;
			}
			// When a guild-war pop-up with a reward wheel is showing, the conversation is
			// reparented under the wheel with worldPositionStays false. Its local layout is kept
			// relative to the wheel.
			ConversationUI conversationUI = CreateConversationUI(0, OnClickOk);
			if (SingletonConfig<GuildWarController>.Instance != null && SingletonConfig<GuildWarController>.Instance.IsEventPopUpActive() && SingletonConfig<GuildWarController>.Instance.RewardWheelUIInstance != null)
			{
				conversationUI.transform.SetParent(SingletonConfig<GuildWarController>.Instance.RewardWheelUIInstance.transform, false);
			}
		}
	}
}
