/*
 * Records, for each giver string, how much of each kind of reward was handed out, so screens can
 * later total what a set of givers produced. Six nested dictionaries hold the counts, one for each
 * kind: reward type, card, feeder card, wildcard, crafting material and arena season title. One
 * generic add method and one generic merge method serve all six. Awake creates the dictionaries,
 * so it must run before any add or get call. Clear wipes every giver or just one.
 */
using System.Collections.Generic;
using UnityEngine;

public class ReceivedRewardsManager : Singleton<ReceivedRewardsManager>
{
    /// <summary>
    /// The outer key is the giver, the inner key is the reward, and the value is the accumulated
    /// quantity.
    /// </summary>
    private Dictionary<string, Dictionary<Reward.RewardType, int>> Rewards { get; set; }
    private Dictionary<string, Dictionary<Card, int>> CardRewards { get; set; }
    private Dictionary<string, Dictionary<FeederCard, int>> FeederCardRewards { get; set; }
    private Dictionary<string, Dictionary<Wildcard, int>> WildcardRewards { get; set; }
    private Dictionary<string, Dictionary<CraftingMaterial, int>> CraftingMaterialRewards { get; set; }
    private Dictionary<string, Dictionary<ArenaSeasonTitle, int>> ArenaSeasonTitleRewards { get; set; }

    protected override void Awake()
    {
        base.Awake();

        Rewards = new Dictionary<string, Dictionary<Reward.RewardType, int>>();
        CardRewards = new Dictionary<string, Dictionary<Card, int>>();
        FeederCardRewards = new Dictionary<string, Dictionary<FeederCard, int>>();
        WildcardRewards = new Dictionary<string, Dictionary<Wildcard, int>>();
        CraftingMaterialRewards = new Dictionary<string, Dictionary<CraftingMaterial, int>>();
        ArenaSeasonTitleRewards = new Dictionary<string, Dictionary<ArenaSeasonTitle, int>>();
    }

    /// <summary>
    /// On first use this creates the giver's inner dictionary and a zero entry for the key, then
    /// adds the quantity. Repeated calls accumulate, so adding 5 and then 3 for the same giver and
    /// key stores 8. A negative quantity subtracts.
    /// </summary>
    void AddReward<T>(string giver, Dictionary<string, Dictionary<T, int>> rewards, T key, int quantity)
    {
        if (!rewards.ContainsKey(giver))
        {
            rewards.Add(giver, new Dictionary<T, int>());
        }

        if (!rewards[giver].ContainsKey(key))
        {
            rewards[giver].Add(key, 0);
        }

        rewards[giver][key] += quantity;
    }

    public void AddReward(string giver, Reward.RewardType reward_type, int quantity)
    {
        AddReward(giver, Rewards, reward_type, quantity);
    }

    /// <summary>
    /// Each call counts exactly one copy of the card.
    /// </summary>
    public void AddCardReward(string giver, Card card)
    {
        AddReward(giver, CardRewards, card, 1);
    }

    public void AddFeederCardReward(string giver, FeederCard card, int quantity = 1)
    {
        AddReward(giver, FeederCardRewards, card, quantity);
    }

    public void AddWildcardReward(string giver, Wildcard card, int quantity = 1)
    {
        AddReward(giver, WildcardRewards, card, quantity);
    }

    public void AddCraftingMaterialReward(string giver, CraftingMaterial material, int quantity = 1)
    {
        AddReward(giver, CraftingMaterialRewards, material, quantity);
    }

    public void AddArenaSeasonTitleReward(string giver, ArenaSeasonTitle title, int quantity = 1)
    {
        AddReward(giver, ArenaSeasonTitleRewards, title, quantity);
    }

    /// <summary>
    /// Sums the counts of the listed givers into a new dictionary, leaving the stored data
    /// unchanged. Givers with nothing recorded are skipped, and an empty list gives an empty
    /// result. If giver A has 2 of X and giver B has 3 of X, the result holds X: 5. A giver listed
    /// twice is counted twice.
    /// </summary>
    Dictionary<T, int> GetRewards<T>(List<string> givers, Dictionary<string, Dictionary<T, int>> rewards)
    {
        var retVal = new Dictionary<T, int>();

        foreach (string giver in givers)
        {
            if (rewards.ContainsKey(giver))
            {
                foreach (T reward in rewards[giver].Keys)
                {
                    if (!retVal.ContainsKey(reward))
                    {
                        retVal[reward] = 0;
                    }

                    retVal[reward] += rewards[giver][reward];
                }
            }
        }

        return retVal;
    }

    public Dictionary<Reward.RewardType, int> GetRewards(List<string> givers)
    {
        return GetRewards(givers, Rewards);
    }

    public Dictionary<Card, int> GetCardRewards(List<string> givers)
    {
        return GetRewards(givers, CardRewards);
    }

    public Dictionary<FeederCard, int> GetFeederCardRewards(List<string> givers)
    {
        return GetRewards(givers, FeederCardRewards);
    }

    public Dictionary<Wildcard, int> GetWildcardRewards(List<string> givers)
    {
        return GetRewards(givers, WildcardRewards);
    }

    public Dictionary<CraftingMaterial, int> GetCraftingMaterialRewards(List<string> givers)
    {
        return GetRewards(givers, CraftingMaterialRewards);
    }

    public Dictionary<ArenaSeasonTitle, int> GetArenaSeasonTitleRewards(List<string> givers)
    {
        return GetRewards(givers, ArenaSeasonTitleRewards);
    }

    public void Clear()
    {
        Debug.Log("Clearing all rewards");
        Rewards.Clear();
        CardRewards.Clear();
        FeederCardRewards.Clear();
        WildcardRewards.Clear();
        CraftingMaterialRewards.Clear();
        ArenaSeasonTitleRewards.Clear();
    }

    /// <summary>
    /// Removing a giver that has nothing recorded does nothing.
    /// </summary>
    public void Clear(string giver)
    {
        Debug.Log("Clearing rewards from " + giver);
        Rewards.Remove(giver);
        CardRewards.Remove(giver);
        FeederCardRewards.Remove(giver);
        WildcardRewards.Remove(giver);
        CraftingMaterialRewards.Remove(giver);
        ArenaSeasonTitleRewards.Remove(giver);
    }

    /// <summary>
    /// True when this giver has at least one entry of any kind.
    /// </summary>
    public bool HasRewards(string client)
    {
        return GetNumberOfRewards(new List<string>() { client } ) > 0;
    }

    /// <summary>
    /// Counts distinct keys, not quantities, so 100 gold plus one card gives 2. An entry whose
    /// total is zero still counts.
    /// </summary>
    public int GetNumberOfRewards(List<string> givers)
    {
        return GetCardRewards(givers).Count
            + GetFeederCardRewards(givers).Count
                + GetRewards(givers).Count
                    + GetWildcardRewards(givers).Count
                        + GetCraftingMaterialRewards(givers).Count
                            + GetArenaSeasonTitleRewards(givers).Count;
    }
}
