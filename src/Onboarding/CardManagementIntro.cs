/*
 * Shows a chain of message boxes that introduce card management after the deck size has grown.
 * Update waits in DeckSizeIncrease until ProgressEvents shows nothing, then moves SM to
 * CardManagementMessage, whose OK button opens card management. The CardManagement and BoughtPack
 * states each queue their own explanatory message. Confirming the BoughtPack message opens card
 * management again, completes this step and destroys the object.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Onboarding
{
    public class CardManagementIntro : OnboardingStep 
    {
        /// <summary>
        /// Returns true only when SM has a transition for e and took it.
        /// </summary>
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
            // Checked every frame, so the message waits until progress events finish showing. Once
            // SM leaves DeckSizeIncrease the event stops being sent.
            if (SM.CurrentState == "DeckSizeIncrease")
            {
                if (!ProgressEvents.Instance.IsShowing())
                {
                    SM.SendEvent("CardManagementMessage");
                }
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "CardManagementMessage")
            {
                MessageBoxManager.Instance.Enqueue("Now that your deck size has increased, let’s check out your cards and get you some new ones!", true, new List<MessageBox.ButtonData>()
                {
                   new MessageBox.ButtonDataAction("OK", (x)=>
                   {
                        // Opening card management runs only when the player presses OK, not when
                        // the state is entered.
                        CardManagement.Instance.Open();
                   }, MessageBox.ButtonData.ButtonType.Generic),
                });
            }
            else if (change.To == "CardManagement")
            {
                MessageBoxManager.Instance.Enqueue("This is where you can edit your deck and check out your cards to see how they are progressing. Cards earn XP from fighting. When their XP is maxed out, you can use gold or keys to level them up. Remember! Cards don’t continue to earn XP nce they are maxed so be sure to level them up quickly! You can also buy card packs from here. The first one is on us!", true, new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonDataAction("OK", (x)=>
                   {
                    }, MessageBox.ButtonData.ButtonType.Generic)
                });
            }
            else if (change.To == "BoughtPack")
            {
                MessageBoxManager.Instance.Enqueue("Great! Card packs give out random cards. Buy the better packs for a better chance at great cards. Now let’s see what you got. You can swap cards between your deck and your collection by dragging them. Tap ‘EDIT DECK’ to access your collection.", true, new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonDataAction("OK", (x)=>
                   {

                        CardManagement.Instance.Open();
                        // Completion and destruction happen inside the OK action, so the step
                        // stays alive and incomplete until the player confirms this message.
                        OnboardingManager.Instance.CompleteStep(this);
                        Destroy(gameObject);
                    }, MessageBox.ButtonData.ButtonType.Generic)
                });
            }
        }
    }
}
