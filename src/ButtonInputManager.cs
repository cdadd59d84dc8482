/*
 * Handles the Escape key (which Unity also reports for the Android back button) as a single "go
 * back" action. Update watches for the key's release and calls OnGoBack. That method first pops
 * the most recently registered closable UI that still exists. If none is left, it walks a fixed
 * priority chain of screens, either the in-game chain (Game.Instance set) or the front-end chain
 * (FrontEnd set). Only the first matching screen reacts, so each press does at most one thing.
 */
using UnityEngine;
using System.Collections.Generic;

public class ButtonInputManager : Singleton<ButtonInputManager> {
	/// <summary>
	/// Used as a stack: the last UI added is the first one closed. The cast to UnityEngine.Object
	/// lets Unity's overloaded null check treat destroyed components as null so they can be purged.
	/// </summary>
	List<IBackButtonClosable> uisToClose = new List<IBackButtonClosable>();

	/// <summary>
	/// Dead entries are purged before adding so the list does not grow with destroyed UIs. No
	/// duplicate check is made, so a UI added twice gets two entries and is closed on two separate
	/// presses.
	/// </summary>
	public void AddUIToClose(IBackButtonClosable ui) {
		uisToClose.RemoveAll (x => (x as Object) == null); // check for dead uis
		uisToClose.Add(ui);
	}

	void Update() {
		// GetKeyUp is true only on the frame the key is released, so holding the key triggers one
		// back action, not one per frame.
		if(Input.GetKeyUp(KeyCode.Escape)) {
			OnGoBack();
		}
	}

	/// <summary>
	/// Branch order is the priority order. Moving a branch earlier lets that screen swallow presses
	/// meant for screens below it.
	/// </summary>
	void OnGoBack() {
		if(uisToClose.Count > 0) {
			// Purged again because registered UIs may have been destroyed since they were added.
			// Count is re-checked because the purge can empty the list, and in that case control
			// falls through to the screen chain.
			uisToClose.RemoveAll (x => (x as Object) == null); // check for dead uis
			if (uisToClose.Count > 0) {
				var topMostUiToClose = this.uisToClose[this.uisToClose.Count - 1];
				topMostUiToClose.Close();
				// The entry is removed after Close, and the return consumes the press so no screen
				// below also reacts.
				this.uisToClose.RemoveAt(this.uisToClose.Count - 1);
				return;
			}
		}

		// get the current screen

		if (Game.Instance) {
			// In-game chain, in order: onboarding conversation, info box, completion screen, then
			// settings.
			if (SingletonConfig<Onboarding.OnboardingManager>.Instance && SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation) {
				// dismiss conversation if appropriate
				if (SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton.activeSelf && 
					SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton.GetComponent<UIShowHide>().GetState() == UIShowHide.EState.Showing) {
					// but only if the state of the current conversation allows it
					SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation.Close();
				} else {
					// When the Next button is inactive or not fully in its Showing state, the
					// press advances the conversation instead of closing it.
					SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation.ShowNextItem();
				}
			} else if (InfoBoxUI.Instance) {
				// hide the infobox
				InfoBoxUI.Instance.Close();

			} else if (Game.Instance.completionUI && Game.Instance.completionUI.gameObject.activeSelf) {
				// click ok on completion UI
				Game.Instance.completionUI.OnClickedOk();

			} else if (Singleton<Settings>.Instance) {
				// toggle settings
				if (Singleton<Settings>.Instance.SM.CurrentState == "Active") {
					// In game the back key toggles settings both ways. The front-end chain only
					// ever closes settings.
					Singleton<Settings>.Instance.SM.SendEvent("Deactivate");
				} else {
					// Reached whenever the settings state is anything other than "Active", so the
					// back key opens settings in game when nothing above matched.
					Singleton<Settings>.Instance.SM.SendEvent("Activate");
				}
			}
		} else if (Singleton<FrontEnd>.Instance) {
			// While the connecting overlay is visible, the press is ignored entirely.
			if (Singleton<ConnectingUI>.Instance && Singleton<ConnectingUI>.Instance.IsShowing()) {
				return;
			}
            // Front-end chain, checked from top to bottom. It starts with the same conversation
            // handling as the in-game chain.
            if (SingletonConfig<Onboarding.OnboardingManager>.Instance && SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation) {
                // dismiss conversation if appropriate
                if (SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton.activeSelf &&
                    SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton.GetComponent<UIShowHide>().GetState() == UIShowHide.EState.Showing) {
                    // but only if the state of the current conversation allows it
                    SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation.Close();
                } else {
                    SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveConversation.ShowNextItem();
                }
            } else if (SingletonConfig<Onboarding.OnboardingManager>.Instance &&
                       SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveMessage &&
                       SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveMessage.TapAnywhere &&
                       SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveMessage.TapAnywhere.activeSelf &&
                       SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveMessage.OkButton &&
                       SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveMessage.OkButton.interactable) {
                    // Simulates a tap on the onboarding message's OK button by invoking its
                    // onClick listeners. This happens only when the tap-anywhere object is active
                    // and the button is interactable.
                    SingletonConfig<Onboarding.OnboardingManager>.Instance.ActiveMessage.OkButton.onClick.Invoke();
            } else if (Singleton<MessageBoxManager>.Instance && Singleton<MessageBoxManager>.Instance.IsShowingMessage()) {
				// An open message box is dismissed before any screen underneath it is considered.
				Singleton<MessageBoxManager>.Instance.DismissActiveMessageBox();
            } else if (Singleton<ProgressEvents>.Instance && Singleton<ProgressEvents>.Instance.IsShowing()) {
                // The event UI is closed through its StateMachine. If there is no current event UI
                // or it has no StateMachine, the press does nothing.
                var progressEventUI = Singleton<ProgressEvents>.Instance.CurrentEventUI;
                if (progressEventUI) {
                    var stateMachine = progressEventUI.GetComponent<StateMachine>();
                    if (stateMachine) {
                        stateMachine.SendEvent("Deactivate");
                    }
                }
            } else if (Singleton<FrontEnd>.Instance.activeRewardsReceivedUI) {
				// Runs the same handlers as tapping "continue" on the rewards popup. If the popup
				// lacks RewardsReceivedUI or tapToContinue, the press is swallowed.
				var rewardsReceivedUI = Singleton<FrontEnd>.Instance.activeRewardsReceivedUI.GetComponent<RewardsReceivedUI>();
				if (rewardsReceivedUI && rewardsReceivedUI.tapToContinue) {
					rewardsReceivedUI.tapToContinue.onClick.Invoke();
				}
			} else if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive") {
				// CardDetails goes back to the card list. ShowCards closes only once tapToContinue
				// is shown. In any other active state the press is swallowed, so the card
				// animation cannot be skipped.
				if (Singleton<CardOpeningUI>.Instance.SM.CurrentState == "CardDetails") {
					Singleton<CardOpeningUI>.Instance.SM.SendEvent("CloseDetails");
				} else if (Singleton<CardOpeningUI>.Instance.SM.CurrentState == "ShowCards" && Singleton<CardOpeningUI>.Instance.tapToContinue.activeSelf) {
					Singleton<CardOpeningUI>.Instance.SM.SendEvent("Deactivate");
				}
			} else if (Singleton<ShopUI>.Instance) {
				// The shop reacts only when its own back button is visible and interactable,
				// matching what a tap could do.
				if (Singleton<ShopUI>.Instance.backButton.gameObject.activeSelf && Singleton<ShopUI>.Instance.backButton.interactable) {
					Singleton<ShopUI>.Instance.Back();
				}
            } else if(SingletonConfig<GoldConversion>.Instance && SingletonConfig<GoldConversion>.Instance.IsOpen()) {
                // Gold conversion has no state machine check; IsOpen decides.
                SingletonConfig<GoldConversion>.Instance.Close();
			} else if (Singleton<Settings>.Instance && Singleton<Settings>.Instance.SM.CurrentState == "Active") {
				// Only closes settings. Inactive settings fall through to the next branch rather
				// than opening.
				Singleton<Settings>.Instance.SM.SendEvent("Deactivate");
			} else if (Singleton<PlayerProfileUI>.Instance && Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().CurrentState == "Active") {
				Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
			} else if (GoToRelevantDungeonUI.Instance) {
				// click ok on hint UI
				GoToRelevantDungeonUI.Instance.Close();
			} else if (Singleton<QuestUI>.Instance.SM.CurrentState != "Inactive" && Singleton<QuestUI>.Instance.CanShow()) {
				// Uses the same back-button visibility and interactable rule as the shop.
				if (Singleton<QuestUI>.Instance.backButton.gameObject.activeSelf && Singleton<QuestUI>.Instance.backButton.interactable) {
					Singleton<QuestUI>.Instance.SM.SendEvent("Back");
				}
			} else if (Singleton<GauntletUI>.Instance && GauntletUI.SM.CurrentState != "Inactive") {
				// Gauntlet priority: tap through the milestone rewards popup, else close the
				// milestone UI, else confirm a child completion screen, else send "Back" to the
				// gauntlet state machine.
				var milestoneRewardsControllerGauntlet = SingletonConfig<Gauntlet>.Instance.GetComponent<MilestoneRewardsController>();
				if (milestoneRewardsControllerGauntlet && milestoneRewardsControllerGauntlet.RewardsReceivedUI) {
					var rewardsReceivedUI = milestoneRewardsControllerGauntlet.RewardsReceivedUI.GetComponent<RewardsReceivedUI>();
					if (rewardsReceivedUI && rewardsReceivedUI.tapToContinue) {
						rewardsReceivedUI.tapToContinue.onClick.Invoke();
					}
				} else if (milestoneRewardsControllerGauntlet && milestoneRewardsControllerGauntlet.UI) {
					milestoneRewardsControllerGauntlet.Deactivate();
				} else {
					var dungeonCompletionUI = Singleton<GauntletUI>.Instance.GetComponentInChildren<DungeonCompletionUI>();
					if (dungeonCompletionUI) {
						dungeonCompletionUI.OnClickedOk();
					} else {
						GauntletUI.SM.SendEvent("Back");
					}
				}
			} else if (Singleton<PitUI>.Instance && Singleton<PitUI>.Instance.SM && Singleton<PitUI>.Instance.SM.CurrentState != "Inactive") {
				// Same four-step order as the gauntlet branch, using the Pit's milestone
				// controller and PitUI's state machine.
				var milestoneRewardsControllerPit = SingletonConfig<Pit>.Instance.GetComponent<MilestoneRewardsController>();
				if (milestoneRewardsControllerPit && milestoneRewardsControllerPit.RewardsReceivedUI) {
					var rewardsReceivedUI = milestoneRewardsControllerPit.RewardsReceivedUI.GetComponent<RewardsReceivedUI>();
					if (rewardsReceivedUI && rewardsReceivedUI.tapToContinue) {
						rewardsReceivedUI.tapToContinue.onClick.Invoke();
					}
				} else if (milestoneRewardsControllerPit && milestoneRewardsControllerPit.UI) {
					milestoneRewardsControllerPit.Deactivate();
				} else {
					var dungeonCompletionUI = Singleton<PitUI>.Instance.GetComponentInChildren<DungeonCompletionUI>();
					if (dungeonCompletionUI) {
						dungeonCompletionUI.OnClickedOk();
					} else {
						Singleton<PitUI>.Instance.SM.SendEvent("Back");
					}
				}
			} else if (Singleton<EvolutionUI>.Instance && Singleton<EvolutionUI>.Instance.SM && Singleton<EvolutionUI>.Instance.SM.CurrentState != "Inactive") {
				// Evolution, inventory and mailbox screens are closed by sending "Back" to their
				// state machines whenever they are not "Inactive".
				Singleton<EvolutionUI>.Instance.SM.SendEvent("Back");
			} else if (Singleton<InventoryUI>.Instance && Singleton<InventoryUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive") {
				Singleton<InventoryUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
			} else if (Singleton<MailBoxUI>.Instance && Singleton<MailBoxUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive") {
				Singleton<MailBoxUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
			} else if (Singleton<HeroManagementUI>.Instance && Singleton<HeroManagementUI>.Instance.SM.CurrentState != "Inactive") {
				// Hero management steps back only when its back button is visible and
				// interactable. Otherwise the press is swallowed.
				if (Singleton<HeroManagementUI>.Instance.backButton.gameObject.activeSelf && Singleton<HeroManagementUI>.Instance.backButton.interactable) {
					Singleton<HeroManagementUI>.Instance.SM.SendEvent("Back");
				}
			} else if (Singleton<FrontEnd>.Instance.dungeons.CurrentState != "Inactive") {
				// Checks the dungeons state machine on FrontEnd, but the back action goes through
				// the dungeons UI's Back method.
				if (Singleton<FrontEnd>.Instance.dungeonsUI.backButton.gameObject.activeSelf && Singleton<FrontEnd>.Instance.dungeonsUI.backButton.interactable) {
					Singleton<FrontEnd>.Instance.dungeonsUI.Back();
				}
			} else if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.SM.CurrentState != "Inactive") {
				// The guild screen goes back whenever it is active, with no button check.
				Singleton<GuildUI>.Instance.Back();
			} else if (Singleton<WorldMap>.Instance != null && Singleton<WorldMap>.Instance.Campaign) {
				// When a campaign is set on the world map, the press acts as a tap on the
				// campaign.
				Singleton<WorldMap>.Instance.OnCampaignTapped();
			} else{
				// Reached only when no front-end screen above matched. Application.Quit has no
				// effect in the Unity editor.
				Application.Quit();
			}
		}
	}
}
