/*
 * Teaches quest collection. It activates itself on the front end, prompts the missions side
 * button, guides the player to collect completed quests, then to follow a quest and its objective
 * into a dungeon and battle. Update polls every frame: it completes and destroys the step once the
 * configured dungeon is cleared, and sends Activate when the step is inactive and hero management
 * is closed. In the CollectQuests, FollowQuest and FollowObjective states it also places tap hints
 * on the quest UI and advances the state machine. OnStateMachineStateChange disables and restores
 * buttons and hints per state, and NeedsToComplete answers gating queries by event name.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace Onboarding
{
    public class BHH_CollectQuests : OnboardingStep
    {
        [JsonPropertyAttribute("dungeonCompletesStep")]
        [JsonConverter(typeof(ConfigResourceConverter))]
        public Dungeon DungeonCompletesStep;

        /// <summary>
        /// ObjectiveOpenDungeon is sent to the state machine but reported as not consumed; every
        /// other event with a transition returns true.
        /// </summary>
        public override bool SendEvent(string e)
        {
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                if(e == "ObjectiveOpenDungeon")
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        protected override void Update()
        {
            base.Update();
            // Without a configured dungeon this completion path is skipped and the step stays
            // alive.
            if (DungeonCompletesStep != null && Singleton<Session>.Instance.Player.HasCompletedDungeon(DungeonCompletesStep))
            {
                SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
            else
            {
                // Activation needs the front end present and hero management closed.
                if (Singleton<FrontEnd>.Instance && SM.CurrentState == "Inactive" && !Singleton<HeroManagementUI>.Instance.IsOpen())
                {
                    SM.SendEvent("Activate");
                }
                if (SM.CurrentState == "CollectQuests")
                {
                    // Set when any active quest is Complete. Example: three active quests with one
                    // complete keep the player collecting; none complete sends FollowQuest.
                    bool hasActiveObjectiveQuest = false;
                    foreach (Quest q in SingletonConfig<QuestManager>.Instance.ActiveQuests)
                    {
                        if (q.Complete)
                        {
                            hasActiveObjectiveQuest = true;
                        }
                    }
                    if (!hasActiveObjectiveQuest)
                    {
                        SM.SendEvent("FollowQuest");
                    }
                    else
                    {
                        // Hints are placed only when no tapper exists and the rewards view is not
                        // showing. The first row whose button is active in the hierarchy gets
                        // message 1 and the tap hint, and rows passed before it have their own
                        // Button listeners cleared.
                        if (Tapper == null && Singleton<QuestUI>.Instance.SM.CurrentState != "ShowRewards")
                        {
                            foreach (Transform child in Singleton<QuestUI>.Instance.questList.transform)
                            {
                                var questButton = child.GetComponent<QuestButton>();
                                if (questButton && questButton.button && questButton.button.gameObject.activeInHierarchy)
                                {
                                    CreateMessageUI(1);
                                    CreateTapHere(questButton.button.gameObject);
                                    break;
                                }
                                var questButtonOutline = child.GetComponent<Button>();
                                if (questButtonOutline)
                                {
                                    questButtonOutline.onClick.RemoveAllListeners();
                                }
                            }
                        }
                        else if (Tapper != null && Singleton<QuestUI>.Instance.SM.CurrentState == "ShowRewards")
                        {
                            // While rewards are shown, the existing hint and message are removed
                            // so they do not sit over the rewards view.
                            DestroyUIElement();
                            DestroyTapHere();
                        }
                        // Runs every frame in this state, clearing runtime listeners on each quest
                        // row's own Button, including rows created since the last frame.
                        foreach (Transform child in Singleton<QuestUI>.Instance.questList.transform)
                        {
                            var questButtonOutline = child.GetComponent<Button>();
                            if (questButtonOutline)
                            {
                                questButtonOutline.onClick.RemoveAllListeners();
                            }
                        }
                    }
                }
                else if (SM.CurrentState == "FollowQuest")
                {
                    // Hints the first QuestButton row with message 2; once the quest UI reaches
                    // QuestDetails, the step moves to FollowObjective.
                    if (Tapper == null && Singleton<QuestUI>.Instance != null && Singleton<QuestUI>.Instance.SM.CurrentState != "ShowRewards")
                    {
                        foreach (Transform child in Singleton<QuestUI>.Instance.questList.transform)
                        {
                            var questButton = child.GetComponent<QuestButton>();
                            if (questButton)
                            {
                                CreateTapHere(questButton.gameObject);
                                CreateMessageUI(2);
                                break;
                            }
                        }
                    }
                    else if (Tapper != null && Singleton<QuestUI>.Instance.SM.CurrentState == "ShowRewards")
                    {
                        DestroyUIElement();
                        DestroyTapHere();
                    }
                    if (Singleton<QuestUI>.Instance != null && Singleton<QuestUI>.Instance.SM.CurrentState == "QuestDetails")
                    {
                        SM.SendEvent("FollowObjective");
                    }
                }
                else if (SM.CurrentState == "FollowObjective")
                {
                    // Hints the go button of the first objective row, iterating objectiveList's
                    // child transforms directly.
                    if (Singleton<QuestUI>.Instance.SM.CurrentState != "ShowRewards" && Tapper == null)
                    {
                        foreach (Transform child in Singleton<QuestUI>.Instance.objectiveList)
                        {
                            var objectiveButton = child.GetComponent<ObjectiveButton>();
                            if (objectiveButton)
                            {
                                CreateTapHere(objectiveButton.goButton.gameObject);
                                break;
                            }
                        }
                    }
                }
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if (change.To == "Intro")
            {
                // The heroes buttons stay disabled until Finished, and the side bar is shown so
                // the missions button can be hinted.
                Singleton<FrontEnd>.Instance.heroesSideButton.DisableButton();
                Singleton<FrontEnd>.Instance.HeroesButton.gameObject.DisableButton();
                Singleton<FrontEnd>.Instance.SideBar.GetComponent<SideBar>().Show();
                var missionsButton = Singleton<FrontEnd>.Instance.missionsSideButton.GetComponentInChildren<Button>();
                if (missionsButton)
                {
                    CreateTapHere(missionsButton.gameObject);
                }
                CreateNextMessageUI();
            }
            else if (change.To == "CollectQuests")
            {
                // Back is disabled in the quest UI for the collection phase.
                DisableButton(Singleton<QuestUI>.Instance.backButton.gameObject);
                DestroyTapHere();
                CreateNextMessageUI();
            }
            else if (change.To == "FollowQuest")
            {
                DestroyTapHere();
                DestroyUIElement();
            }
            else if (change.To == "FollowObjective")
            {
                DestroyTapHere();
                DestroyUIElement();
            }
            else if (change.To == "SelectDungeon")
            {
                DestroyUIElement();
                DestroyTapHere();
                // The dungeon list hint appears after 2.5 seconds, and the dungeons UI back button
                // is hidden.
                Invoke("TapDungeonInList", 2.5f);
                Singleton<FrontEnd>.Instance.dungeonsUI.backButton.gameObject.SetActive(false);
            }
            else if (change.To == "ToBattle")
            {
                DestroyTapHere();
                DestroyUIElement();
                // Points at the battle button once a dungeon is chosen.
                CreateTapHere(Singleton<FrontEnd>.Instance.dungeonsUI.battleButton.gameObject);
            }
            else if (change.To == "Finished")
            {
                DestroyTapHere();
                // Restores the heroes buttons disabled in Intro; the missions side button was
                // never disabled here.
                Singleton<FrontEnd>.Instance.heroesSideButton.EnableButton();
                Singleton<FrontEnd>.Instance.HeroesButton.gameObject.EnableButton();
            }
        }

        /// <summary>
        /// Answers by event name. InteractWithMap is true in any state but Inactive, and
        /// CanShowQuestScreen only in Inactive or Intro. ShopCanOpen, ShopUnlocked and
        /// AllowBackInQuestMenu are true in every state, and anything else is false.
        /// </summary>
        public override bool NeedsToComplete(string e)
        {
            if (SM.CurrentState != "Inactive" && e == "InteractWithMap")
            {
                return true;
            }
            if (e == "CanShowQuestScreen")
            {
                if (SM.CurrentState == "Inactive" || SM.CurrentState == "Intro")
                {
                    return true;
                }
            }
            if(e == "ShopCanOpen")
            {
                return true;
            }
            if(e == "ShopUnlocked")
            {
                return true;
            }
            if(e == "AllowBackInQuestMenu")
            {
                return true;
            }
            return false;
        }
    }
}
