/*
 * An onboarding step that checks every frame whether the session player has completed the
 * configured dungeon. Once they have, it reports itself complete to the onboarding manager and
 * destroys its own GameObject. Until then it sends "Activate" out of "Inactive" when the front end
 * is up, hero management is present and closed, and the quest UI is inactive. State changes go to
 * the base LeadToDungeon helper.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Newtonsoft.Json;

namespace Onboarding
{
public class BHH_LeadToDungeon : OnboardingStep
{
    [JsonProperty("dungeonCompletesStep"), JsonConverter(typeof (ConfigResourceConverter))]
    public Dungeon DungeonCompletesStep;
    public override bool SendEvent(string e)
    {
        if (this.SM.HasTransition(e))
        {
            this.SM.SendEvent(e);
            return true;
        }
        return false;
    }

    protected override void Update()
    {
        base.Update();
        if (Singleton<FrontEnd>.Instance && Singleton<Session>.Instance && Singleton<Session>.Instance.Player && Singleton<Session>.Instance.Player.HasCompletedDungeon(this.DungeonCompletesStep))
        {
            SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
            UnityEngine.Object.Destroy(base.gameObject);
        }
        else
        {
            // This is checked only while the dungeon is unfinished. Activate is sent only from
            // Inactive, so once the machine leaves that state later frames do not send it again.
            if ((((bool) Singleton<FrontEnd>.Instance) && (this.SM.CurrentState == "Inactive")) && (((bool) Singleton<HeroManagementUI>.Instance) && !Singleton<HeroManagementUI>.Instance.IsOpen()) && (Singleton<QuestUI>.Instance.SM.CurrentState == "Inactive"))
            {
                this.SM.SendEvent("Activate");
            }
        }

    }

    public override void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        base.OnStateMachineStateChange(change);
        LeadToDungeon(change);
    }
    /// <summary>
    /// Returns false for every event name, so this step claims none of them.
    /// </summary>
    public override bool NeedsToComplete(string e)
    {
        return false;
    }

}
}
