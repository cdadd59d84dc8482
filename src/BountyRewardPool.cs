/*
 * Config resource listing the reward containers in a bounty reward pool, read from the rewardIds
 * JSON field.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

[global::System.Serializable]
public class BountyRewardPool : ConfigResource
{
    [JsonProperty(PropertyName = "rewardIds")]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<RewardContainer> Rewards = new List<RewardContainer>();
}
