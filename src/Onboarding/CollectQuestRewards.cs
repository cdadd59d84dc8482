/*
 * Leads the player to the missions button and through collecting quest rewards. Intro pulses the
 * missions button and shows a message, QuestScreen clears both, QuestRewards shows the next
 * message, and Finished completes and destroys the step. Through IDisableMapItems it reports the
 * HeroCards location as disabled, and a "Map" event disables the mailbox side button.
 */
using UnityEngine;

namespace Onboarding
{
    public class CollectQuestRewards : OnboardingStep, IDisableMapItems
    {
        public override bool SendEvent(string e)
        {
            if (e == "Map")
            {
                DisableButton(FrontEnd.Instance.mailBoxSideButton);
            }
            // After any "Map" handling, e reaches SM only when it has a transition, and the result
            // tells whether the event was consumed.
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only HeroCards is disabled; every other location returns false.
        /// </summary>
        public bool IsDisabled(FrontEnd.MapLocation location)
        {
            if (location == FrontEnd.MapLocation.HeroCards)
                return true;

            return false;
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Intro")
            {
                AddPulse(FrontEnd.Instance.missionsSideButton);
                CreateNextMessageUI();
            }
            else if (change.To == "QuestScreen")
            {
                RemovePulse(FrontEnd.Instance.missionsSideButton);
                DestroyUIElement();
            }
            else if(change.To == "QuestRewards")
            {
                CreateNextMessageUI();
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();
                OnboardingManager.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
        }
    }
}
