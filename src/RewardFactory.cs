/*
 * Turns reward items into components on target. For each item it adds a Reward whose
 * baseAmountOffset is the item quantity, then a RewardContainer of weight 1 and quantity 1 that
 * wraps it. Two items therefore yield four results, in that order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public static class RewardFactory
{
    [Serializable]
    public class Item
    {
        public enum RewardType
        {
            Gems,
        }
        public int quantity;
        [JsonConverter(typeof(StringEnumConverter))] public RewardType rewardType;
    }

    public static List<MonoBehaviour> Create(List<Item> items, GameObject target)
    {
        List<MonoBehaviour> results = new List<MonoBehaviour>();

        foreach (Item item in items)
        {
            Reward r = target.AddComponent<Reward>();
            r.baseAmountOffset = item.quantity;
            // Fixed to Gems, the only member of the item's RewardType enum.
            r.rewardType = Reward.RewardType.Gems;

            results.Add(r);

            RewardContainer container = target.AddComponent<RewardContainer>();
            container.type = RewardContainerType.Reward;
            container.quantity = 1;
            container.weight = 1;
            container.basicReward = r;
            results.Add(container);
        }

        return results;
    }
}
