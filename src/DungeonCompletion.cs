/*
 * Reacts to the dungeon completion state machine. On entering DungeonCrawling it clears reward
 * categories and records stars, kills and starting team levels. On ShowUI it opens the completion
 * screen for the arena category or for monster and dungeon rewards, and on returning to Inactive
 * it sends Quit to the dungeon flow.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class DungeonCompletion : Singleton<DungeonCompletion>
{
    /// <summary>
    /// Starting level per archetype, written by StoreInitialTeamLevels when a crawl begins.
    /// </summary>
    public Dictionary<Archetype, float> StartingLevels;
    public int startingStars;
    public int kills;

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        if (change.To == "DungeonCrawling")
        {
            // Clears rewards left over from an earlier run, so the completion screen lists only
            // this run's rewards.
            Singleton<ReceivedRewardsManager>.Instance.Clear("monster");
            Singleton<ReceivedRewardsManager>.Instance.Clear("dungeon");
            Singleton<ReceivedRewardsManager>.Instance.Clear(Arena.rewardCategory);
            startingStars = SingletonConfig<DungeonManager>.Instance.GetDungeonStars(Singleton<DungeonFlow>.Instance.Dungeon);
            kills = 0;
            StoreInitialTeamLevels();
        }
        else if (change.To == "ShowUI")
        {
            SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("GiveDungeonRewards");

            if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Arena)
            {
                Game.Instance.completionUI.gameObject.SetActive(true);
                Game.Instance.completionUI.Show(new List<string>() { Arena.rewardCategory }, null, null);
            }
            else
            {
                // Every other run, won or lost, shows the completion screen here.
                Game.Instance.completionUI.gameObject.SetActive(true);
                Game.Instance.completionUI.Show(new List<string>() { "monster", "dungeon" }, null, null);
            }
        }
        else if (change.To == "Inactive" && change.From != string.Empty)
        {
            Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        }
    }

    /// <summary>
    /// Waits for the toast display time plus half a second when toasts are waiting, then sends
    /// Deactivate to this object's state machine.
    /// </summary>
    System.Collections.IEnumerator DelayDeactivation()
    {
        if (ToastNotifier.Instance && ToastNotifier.Instance.HasMessagesReadyToDisplay())
        {
            yield return new WaitForSeconds(ToastNotificationBase.DisplayTime + 0.5f);
        }
        Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
    }

    public void StoreInitialTeamLevels()
    {

        // A new dictionary is built each run; Dictionary.Add throws if two team members share the
        // same Archetype.
        StartingLevels = new Dictionary<Archetype, float>();
        foreach (CombatTeamMember tm in Singleton<DungeonFlow>.Instance.PlayerTeam.Members)
        {
            // Level plus one plus the fraction of experience toward the next level. Example: level
            // 4 with 50 of 200 experience gives 5.25.
            float levelCopy = tm.Archetype.Level + 1 + (float)tm.Archetype.Experience / (float)tm.Archetype.GetExperienceToNextLevel(tm.Archetype.Level);
            StartingLevels.Add(tm.Archetype, levelCopy);
        }
    }
}
