/*
 * Guides the player to turn on auto-battle for one quest's dungeon, then removes itself. Each
 * frame Update resets CanEnterBattle to true. It then either completes and destroys the step once
 * the quest is completed, or pulses the auto-play control and clears CanEnterBattle until
 * auto-battle is chosen; the pulse runs while the team-order window is open over an active
 * dungeons screen showing that quest's target dungeon. NeedsToComplete reports that flag and the
 * prerequisite step's status by event name, and SendEvent consumes no events.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;

namespace Onboarding
{
    public class AutoBattleIntro : OnboardingStep
    {
        [JsonProperty][JsonConverter(typeof(ConfigResourceConverter))]
        public Quest autoBattleQuest;
        [JsonProperty("canEnterBattle")]
        public bool CanEnterBattle;
        /// <summary>
        /// Its completion decides the answer to the CanAutoBattle query in NeedsToComplete.
        /// </summary>
        [JsonProperty][JsonConverter(typeof(ConfigResourceConverter))]
        public OnboardingStep prerequisiteStep;

        public override bool SendEvent(string e)
        {
            return false;
        }

        protected override void Update()
        {
            base.Update();
            // Reset every frame, so the flag stays false only while the pulse branch below keeps
            // running.
            CanEnterBattle = true;
            if (SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(autoBattleQuest.Id))
            {
                SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
            else
            {
                // Acts only when the front end exists, the team-order window is open and the
                // dungeons UI state machine is not Inactive.
                if (Singleton<FrontEnd>.Instance && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && Singleton<FrontEnd>.Instance.dungeonsUI.GetComponent<StateMachine>().CurrentState != "Inactive")
                {
                    Quest quest = SingletonConfig<QuestManager>.Instance.ActiveQuests.Find(x => x.Id == autoBattleQuest.Id);
                    if (quest)
                    {
                        var obj = quest.GetComponent<ObjectiveCompleteDungeon>();
                        if(obj && obj.specificDungeon && obj.specificDungeon.Id == Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon.Id)
                        {
                            // Example: auto-battle is available but not yet wanted, so battle
                            // entry is blocked and one UIPulse is added, with the null check
                            // keeping a second from stacking; once the player opts in, the else
                            // branch removes it.
                            if(!Singleton<FrontEnd>.Instance.dungeonsUI.WantsToAutoBattle && Singleton<FrontEnd>.Instance.dungeonsUI.CanAutoBattle())
                            {
                                CanEnterBattle = false;
                                UIPulse pulse = Singleton<FrontEnd>.Instance.dungeonsUI.autoPlayDesaturate.gameObject.GetComponent<UIPulse>();
                                if(pulse == null)
                                {
                                    Singleton<FrontEnd>.Instance.dungeonsUI.autoPlayDesaturate.gameObject.AddComponent<UIPulse>();
                                }
                            }
                            else
                            {
                                UIPulse pulse = Singleton<FrontEnd>.Instance.dungeonsUI.autoPlayDesaturate.gameObject.GetComponent<UIPulse>();
                                if(pulse)
                                {
                                    pulse.Remove();
                                }
                            }
                        }
                        else
                        {
                            // A different or missing target dungeon also removes any pulse left
                            // from an earlier frame.
                            UIPulse pulse = Singleton<FrontEnd>.Instance.dungeonsUI.autoPlayDesaturate.gameObject.GetComponent<UIPulse>();
                            if(pulse)
                            {
                                pulse.Remove();
                            }
                        }
                    }
                }
            }
        }

        public override bool NeedsToComplete(string e)
        {
            switch (e)
            {
                case "CanAutoBattle":
                    // True while the prerequisite step is still unfinished.
                    return !Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(prerequisiteStep);
                case "CanEnterBattle":
                    return !CanEnterBattle;
                default:
                    return false;
            }
        }
    }
}
