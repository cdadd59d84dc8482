/*
 * Keeps two snapshots, keyed by giver name, of rewards that still need to be animated: the live
 * current group that the Add methods write to, and the previous group. SetCurrentRewardsToPrevious
 * rotates the two groups. After that, GetNewlyAddedPendingRewards returns a fresh copy of the
 * current group with the items matching the previous group removed. The Clear methods drop entries
 * from both groups at once.
 */
using System.Collections.Generic;
using UnityEngine;

// Used to track any rewards that may need to be animated into view.

public class PendingRewardsManager : Singleton<PendingRewardsManager>
{
    public static readonly string LOG_PREFIX = "PendingRewardsManager: ";
    /// <summary>
    /// When true, the Clear methods log what they drop.
    /// </summary>
    public static readonly bool DO_DEBUG = true;

    /// <summary>
    /// Maps each giver name to its list of RewardItems; a giver with no key has no pending rewards.
    /// </summary>
    public class PendingRewardGroup
    {        
        public Dictionary<string, List<RewardItem>> rewardItems = new Dictionary<string, List<RewardItem>>();

        public PendingRewardGroup()
        {
            
        }

        public void Clear()
        {            
            rewardItems.Clear();
        }

        public void Remove(string giver)
        {            
            rewardItems.Remove(giver);
        }

        /// <summary>
        /// Replaces this group's contents with new lists of new RewardItems built from the other
        /// group's items, so later list changes in either group do not reach the other.
        /// </summary>
        public void DeepCopyFrom(PendingRewardGroup other)
        {
            Clear();
            foreach (var kvp in other.rewardItems)
            {
                List<RewardItem> runningItems = new List<RewardItem>();
                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    runningItems.Add(new RewardItem(kvp.Value[i]));
                }
                rewardItems.Add(kvp.Key, runningItems);
            }
        }
    }

    PendingRewardGroup currentRewards;
    PendingRewardGroup previousRewards;

    protected override void Awake()
    {
        base.Awake();
        currentRewards = new PendingRewardGroup();
        previousRewards = new PendingRewardGroup();
    }

    /// <summary>
    /// Creates the giver's list on first use, then appends a new RewardItem holding the one reward
    /// and its quantity; repeated calls append separate items instead of merging them.
    /// </summary>
    void AddReward<T>(string giver, PendingRewardGroup rewardGroup, T reward, int quantity)
    {
        if (!rewardGroup.rewardItems.ContainsKey(giver))
        {
            rewardGroup.rewardItems[giver] = new List<RewardItem>();
        }
        RewardItem addItem = new RewardItem();
        addItem.AddReward(reward, quantity);
        rewardGroup.rewardItems[giver].Add(addItem);
    }

    /// <summary>
    /// For each item in the second group, removes at most one matching entry under the same giver
    /// in the first group, so duplicates are removed one for each occurrence. Givers that are
    /// missing, null or empty in either group are skipped.
    /// </summary>
    void RemoveRewards(PendingRewardGroup rewardGroup, PendingRewardGroup rewardGroupToRemove)
    {
        foreach (KeyValuePair<string, List<RewardItem>> kvp in rewardGroupToRemove.rewardItems)
        {
            if (kvp.Value == null || kvp.Value.Count == 0)continue;

            if (!rewardGroup.rewardItems.ContainsKey(kvp.Key) || rewardGroup.rewardItems[kvp.Key] == null || rewardGroup.rewardItems[kvp.Key].Count == 0)
                continue;

            for (int i = 0; i < kvp.Value.Count; i++)
            {
                for (int j = 0; j < rewardGroup.rewardItems[kvp.Key].Count; j++)
                {
                    if (rewardGroup.rewardItems[kvp.Key][j] == kvp.Value[i])
                    {
                        rewardGroup.rewardItems[kvp.Key].RemoveAt(j);
                        break;   
                    }
                }
            }
        }
    }

    public void AddReward(string giver, Reward.RewardType reward_type, int quantity)
    {
        AddReward(giver, currentRewards, reward_type, quantity);
    }

    public void AddCardReward(string giver, Card card)
    {
        // Each card is recorded with a quantity of one.
        AddReward(giver, currentRewards, card, 1);
    }

    public void AddFeederCardReward(string giver, FeederCard card, int quantity = 1)
    {
        AddReward(giver, currentRewards, card, quantity);
    }

    public void AddWildcardReward(string giver, Wildcard card, int quantity = 1)
    {
        AddReward(giver, currentRewards, card, quantity);
    }

    public void AddCraftingMaterialReward(string giver, CraftingMaterial material, int quantity)
    {
        AddReward(giver, currentRewards, material, quantity);
    }

    /// <summary>
    /// Givers with no entry are skipped; the result is a new list of new RewardItems built from the
    /// stored ones, in the order the givers are listed.
    /// </summary>
    List<RewardItem> GetRewards(List<string> givers, PendingRewardGroup rewardGroup)
    {
        List<RewardItem> rewards = new List<RewardItem>();

        foreach (string giver in givers)
        {
            if (!rewardGroup.rewardItems.ContainsKey(giver))
            {
                continue;
            }

            foreach (RewardItem reward in rewardGroup.rewardItems[giver])
            {
                rewards.Add(new RewardItem(reward));
            }
        }       

        return rewards;
    }

    public List<RewardItem> GetRewards(List<string> givers)
    {
        return GetRewards(givers, currentRewards);
    }

    public void Clear()
    {
        if (DO_DEBUG) Debug.Log(LOG_PREFIX + "Clearing all pending rewards.");
        currentRewards.Clear();
        previousRewards.Clear();
    }

    public void Clear(string giver)
    {
        if (DO_DEBUG) Debug.Log(LOG_PREFIX + "Clearing rewards from [" + giver + "]");
        currentRewards.Remove(giver);
        previousRewards.Remove(giver);
    }

    /// <summary>
    /// The old previous group is dropped and the current group object itself becomes previous, so
    /// references obtained earlier from GetLatestPendingRewards now point to the previous group.
    /// </summary>
    public void SetCurrentRewardsToPrevious()
    {
        previousRewards = currentRewards;
        currentRewards = new PendingRewardGroup();
    }

    /// <summary>
    /// Returns the live group, not a copy, so changes made by the caller affect the manager.
    /// </summary>
    public PendingRewardGroup GetLatestPendingRewards()
    {
        return currentRewards;
    }

    public PendingRewardGroup GetOldPendingRewards()
    {
        return previousRewards;
    }

    /// <summary>
    /// Works on a deep copy so the removal never alters currentRewards.
    /// </summary>
    public PendingRewardGroup GetNewlyAddedPendingRewards()
    {
        PendingRewardGroup newRewards = new PendingRewardGroup();
        newRewards.DeepCopyFrom(currentRewards);

        RemoveRewards(newRewards, previousRewards);

        return newRewards;
    }
}
