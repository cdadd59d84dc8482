/*
 * Base class for rewards that pick weighted items. The editable dropRates list is flattened into
 * two parallel lists for Unity serialization and rebuilt from them after loading. GiveReward makes
 * one probability roll and then a number of weighted picks. It tallies the picks per item and
 * passes the counts to the subclass's GiveReward.
 */
using Newtonsoft.Json;
using AdvancedInspector;
using System.Collections.Generic;
using UnityEngine;
using System;

public abstract class DropRateBasedReward<T> : ConfigResource, ISerializationCallbackReceiver where T : ConfigResource
{
    [Serializable]
    public class DropRate
    {
        [JsonConverter(typeof(ConfigResourceConverter))]
        public T reward;
        public float weight;
    }

    /// <summary>
    /// Unity does not serialize this list directly. It is carried by rewards and weights across
    /// saves and loads.
    /// </summary>
    [NonSerialized]
    [Inspect]
    public List<DropRate> dropRates = new List<DropRate>();
    [JsonProperty]
    public int min;
    [JsonProperty]
    public int max;
    [JsonProperty]
    [Help(HelpType.Info, "Probability of getting anything at all as a percentage")]
    public float probability;

    /// <summary>
    /// Parallel to weights. Index i of each list forms one drop entry.
    /// </summary>
    [SerializeField, HideInInspector]
    private List<T> rewards;
    [SerializeField, HideInInspector]
    private List<float> weights;
    [JsonProperty("dropRates")]
    private List<DropRate> jsonDropRates;

    protected abstract void GiveReward(string giver, Dictionary<T, int> rewards);

    /// <summary>
    /// Returns the flattened list, so it reflects dropRates only as of the last serialization or
    /// deserialization pass.
    /// </summary>
    public List<T> Rewards
    {
        get 
        {
            return rewards;
        }
    }

    /// <summary>
    /// The first line shows the probability, then there is one "weight - reward" line for each
    /// entry that has a reward.
    /// </summary>
    public List<string> GetInfoStrings()
    {
        List<string> infoStrings = new List<string>() { "Probability = " + probability };
        foreach (DropRate rate in dropRates)
        {
            if (rate.reward)
            {
                infoStrings.Add(rate.weight + " - " + rate.reward.ToString());
            }
        }
        return infoStrings;
    }

    /// <summary>
    /// Copies each entry into the parallel lists, keeping their order so indexes still pair up.
    /// </summary>
    public void OnBeforeSerialize()
    {
        jsonDropRates = dropRates;
        rewards = new List<T>();
        weights = new List<float>();
        foreach (DropRate rate in dropRates)
        {
            weights.Add(rate.weight);
            rewards.Add(rate.reward);
        }
    }

    /// <summary>
    /// If the list lengths differ, the error is logged and dropRates stays empty. A later
    /// GiveReward call then logs "No drop rates" and returns.
    /// </summary>
    public void OnAfterDeserialize()
    {
        dropRates = new List<DropRate>();
        if (rewards.Count != weights.Count)
        {
            Debug.LogError("Something's gone badly wrong: drop rate reward has not the right amount of weights VS rewards");
        }
        else
        {
            for (int i = 0; i < weights.Count; i++)
            {
                DropRate rate = new DropRate();
                rate.reward = rewards[i];
                rate.weight = weights[i];
                dropRates.Add(rate);
            }
        }
    }

    public void GiveReward(string giver)
    {
        bool allRewardsForLearning = false;
        if (allRewardsForLearning)
        {
            Dictionary<T, int> allRewards = new Dictionary<T, int>();
            foreach (DropRate rate in dropRates)
            {
                allRewards.Add(rate.reward, 1);
            }
            GiveReward(giver, allRewards);
        }
        else
        {
            if (dropRates.Count <= 0)
            {
                Debug.LogError("No drop rates defined in " + typeof(T) + " reward " + name);
                return;
            }

            // probability is a percentage. With probability 25, a roll below 0.25 succeeds.
            if (UnityEngine.Random.value < probability / 100)
            {
                // The int overload of Random.Range excludes its upper bound, so adding 1 makes max
                // reachable. With min 1 and max 3, the count is 1 to 3, and a count of 0 passes an
                // empty dictionary on.
                int count = UnityEngine.Random.Range(min, max + 1);
                float totalWeight = 0;

                foreach (DropRate rate in dropRates)
                {
                    totalWeight += rate.weight;
                }
                Dictionary<T, int> rewards = new Dictionary<T, int>();
                for (int i = 0; i < count; i++)
                {
                    bool rewarded = false;
                    // Walks the entries, subtracting each weight, and takes the first non-null
                    // entry where the value reaches zero. With weights 1 and 3, the total is 4. A
                    // value of 2.5 becomes 1.5 and then -0.5, so the second entry wins. Duplicate
                    // rewards share one tally.
                    float dropValue = UnityEngine.Random.value * totalWeight;
                    foreach (DropRate rate in dropRates)
                    {
                        dropValue -= rate.weight;
                        if (dropValue <= 0 && rate.reward != null)
                        {
                            if (!rewards.ContainsKey(rate.reward))
                            {
                                rewards[rate.reward] = 0;
                            }
                            rewards[rate.reward]++;
                            rewarded = true;
                            break;
                        }
                    }
                    // If nothing matched, because of float rounding or null entries, the last
                    // entry is counted instead. Its reward may itself be null, and then the roll gives nothing.
                    if (!rewarded && dropRates[dropRates.Count - 1].reward != null)
                    {
                        if (!rewards.ContainsKey(dropRates[dropRates.Count - 1].reward))
                        {
                            rewards[dropRates[dropRates.Count - 1].reward] = 0;
                        }
                        rewards[dropRates[dropRates.Count - 1].reward]++;
                    }
                }
                GiveReward(giver, rewards);
            }
        }
    }
}
