/*
 * Three onboarding steps that chain through the manager. FragmentsIntro1 shows an intro over
 * whichever rewards or card-opening screen is up, then sends FragmentsIntro2. FragmentsIntro2
 * opens the shop on cards, locks its exits and shows messages, then completes with a rewards popup
 * whose dismissal sends FragmentsIntro3. FragmentsIntro3 gets the player to buy and open a pack,
 * then closes card opening and the shop. Each step forwards an event only when its own state
 * machine reports a matching transition.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class FragmentsIntro1 : OnboardingStep
	{	
		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}
		
		public override bool AllowUIDuringShop { get { return true; } }
		
		protected override void OnClickOk()
		{
			// Closes card opening if it is running. If card management is open with a rewards
			// popup, it also closes details, destroys the popup and quits, all before moving to
			// Finished.
			if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive")
			{
				Singleton<CardOpeningUI>.Instance.SM.SendEvent("Deactivate");
			}
			// Same test as the second parenting case in Intro, so the popup the message was
			// attached to is removed along with it.
			if (Singleton<CardManagement>.Instance != null && Singleton<CardManagement>.Instance.IsOpen() && Singleton<FrontEnd>.Instance.activeRewardsReceivedUI != null)
			{
				Singleton<CardManagement>.Instance.OnCloseDetails();
				Destroy(Singleton<FrontEnd>.Instance.activeRewardsReceivedUI.gameObject);
				Singleton<CardManagement>.Instance.SM.SendEvent("Quit");
			}
			SM.SendEvent("Finish");
		}
		
		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			
			if (change.To == "Intro")
			{
				OnboardingMessageUI ui = CreateNextMessageUI(OnClickOk);


				// Parents are chosen in priority order: milestone rewards popup, then the
				// card-management rewards popup, then the active card-opening screen. If none
				// applies, the message keeps the parent CreateNextMessageUI gave it. Passing false
				// keeps local layout values instead of world position.
				if (SingletonConfig<Pit>.Instance != null && SingletonConfig<Pit>.Instance.milestoneRewardsController != null && SingletonConfig<Pit>.Instance.milestoneRewardsController.RewardsReceivedUI != null)
				{
					ui.transform.SetParent(SingletonConfig<Pit>.Instance.milestoneRewardsController.RewardsReceivedUI.transform, false);
				}
				else if (Singleton<CardManagement>.Instance != null && Singleton<CardManagement>.Instance.IsOpen() && Singleton<FrontEnd>.Instance.activeRewardsReceivedUI != null)
				{
					ui.transform.SetParent(Singleton<FrontEnd>.Instance.activeRewardsReceivedUI.transform, false);
				}
				else if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive")
				{
					ui.transform.SetParent(Singleton<CardOpeningUI>.Instance.transform, false);
				}
				// The step is completed as soon as the message appears. The machine still reaches
				// Finished through OnClickOk.
				SingletonConfig<OnboardingManager>.Instance.CompleteStep (this);
			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();
				// Hands control to the next fragments step through the manager.
				SingletonConfig<OnboardingManager>.Instance.SendEvent("FragmentsIntro2");
				Destroy(gameObject);
			}
		}
	}
	
	public class FragmentsIntro2 : OnboardingStep
	{
		public GameObject rewardsPopUpPrefab;
		/// <summary>
		/// Makes sure the shop lockdown and message in Update happen only once.
		/// </summary>
		private bool ShopAlreadySet = false;
		
		public override bool SendEvent(string e)
		{
			if (SM.HasTransition (e))
			{
				SM.SendEvent (e);
				return true;
			}

			return false;
		}

		public override bool AllowUIDuringShop { get { return true; } }
		
		protected override void Update()
		{
			// Polls until this step is in ShopOpen and the shop's own machine also reports
			// ShopOpen, then locks the back button and dimmer and shows the message.
			if (SM.CurrentState == "ShopOpen" && SingletonConfig<Shop>.Instance && SingletonConfig<Shop>.Instance.SM.CurrentState == "ShopOpen" && !ShopAlreadySet)
			{
				DisableButton (Singleton<ShopUI>.Instance.backButton.gameObject);
				Singleton<ShopUI>.Instance.dimmerButton.interactable = false;
				Singleton<ShopUI>.Instance.PerformingOnboardingSequence = true;
				
				ShopAlreadySet = true;
				CreateNextMessageUI ();
			}
		}
		
		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			
			if (change.To == "ShopOpen")
			{
				if (SingletonConfig<Pit>.Instance != null && SingletonConfig<Pit>.Instance.milestoneRewardsController != null)
				{
					SingletonConfig<Pit>.Instance.milestoneRewardsController.CloseUI();
				}
				// Opens the shop only when no ShopUI exists yet. Either way, Update applies the
				// locks once the shop reports ShopOpen.
				if (Singleton<ShopUI>.Instance == null)
				{
					SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "fragments_onboarding");
				}
			}
			else if (change.To == "PriceSwitch")
			{
				// The message's callback sends Finish, so this state ends when the player
				// dismisses it.
				CreateNextMessageUI (delegate
				{
					SM.SendEvent("Finish");
				});

			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();

				// ShowRewards is handed to the manager as the completion callback.
				SingletonConfig<OnboardingManager>.Instance.CompleteStep (this, ShowRewards);
				Destroy(gameObject);
			}
		}

		/// <summary>
		/// Instantiates the rewards popup under the shop UI and fills it from the onboarding reward
		/// category. Dismissing it sends FragmentsIntro3 and destroys the popup.
		/// </summary>
		private void ShowRewards(){
			GameObject rewards_ui_go = Instantiate(rewardsPopUpPrefab);
			RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
			
			if (rewards_ui)
			{
				rewards_ui.transform.SetParent(Singleton<ShopUI>.Instance.transform, false);
				rewards_ui.GenerateUI (OnboardingManager.rewardCategory);
				
				rewards_ui.SetupDismissButtons(delegate
				                               {
					SingletonConfig<OnboardingManager>.Instance.SendEvent("FragmentsIntro3");
					Destroy(rewards_ui_go);
				});
			}
			// Clears the category after GenerateUI has read it. It is also cleared when the prefab
			// has no RewardsReceivedUI.
			Singleton<ReceivedRewardsManager>.Instance.Clear (OnboardingManager.rewardCategory);
		}
	}
	
	public class FragmentsIntro3 : OnboardingStep
	{	
		private bool ShopAlreadySet = false;
		
		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}
		
		public override bool AllowUIDuringShop { get { return true; } }
		
		/// <summary>
		/// Shared by Update and the SilverPackActive handler: disables the shop back button and
		/// dimmer and marks the shop as running an onboarding sequence.
		/// </summary>
		void EnablePackOnly()
		{
			DisableButton (Singleton<ShopUI>.Instance.backButton.gameObject);
			Singleton<ShopUI>.Instance.dimmerButton.interactable = false;
			Singleton<ShopUI>.Instance.PerformingOnboardingSequence = true;
		}
		
		protected override void Update()
		{
			// Handles the case where entering SilverPackActive had to open the shop first. Once
			// the shop reports ShopOpen, the locks and message are applied once.
			if (SM.CurrentState == "SilverPackActive" && SingletonConfig<Shop>.Instance  && SingletonConfig<Shop>.Instance.SM.CurrentState == "ShopOpen" && !ShopAlreadySet)
			{
				EnablePackOnly();
				
				ShopAlreadySet = true;
				CreateNextMessageUI();
			}
		}
		
		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			
			if (change.To == "SilverPackActive")
			{
				// If the shop is already open, it is refreshed and locked at once, and
				// ShopAlreadySet stops Update from repeating this. Otherwise opening is requested
				// and Update finishes the setup.
				if (SingletonConfig<Shop>.Instance && SingletonConfig<Shop>.Instance.SM.CurrentState == "ShopOpen")
				{
					Singleton<ShopUI>.Instance.Refresh();
					EnablePackOnly();
					ShopAlreadySet = true;
					CreateNextMessageUI();
				}
				else
				{
					SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "fragments_onboarding");
				}
			}
			else if (change.To == "BoughtPack")
			{
				// Completion is reported on purchase, before the cards are revealed, and the step
				// stays alive to show the final message.
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
			}
			else if (change.To == "AllCardsRevealed")
			{
				CreateNextMessageUI(delegate
				{
					SM.SendEvent("Finish");
				});
			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();
				// Unity defers Destroy to the end of the frame, so the calls below still run.
				Destroy(gameObject);
				
				if (CardOpeningUI.IsActive())
				{
					Singleton<CardOpeningUI>.Instance.SM.SendEvent("Deactivate");
				}
				// Closes the shop whether or not card opening was active.
				SingletonConfig<Shop>.Instance.SM.SendEvent("Close");
				return;
			}
		}
	}
}
