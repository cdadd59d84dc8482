/*
 * Gives each rolled feeder card to the session player in its rolled quantity, then records the
 * reward and logs analytics for it.
 */
using System.Collections.Generic;
using UnityEngine;

// Rewards are always given to a session player instance
public class FeederCardReward : DropRateBasedReward<FeederCard>
{
    protected override void GiveReward(string giver, Dictionary<FeederCard, int> rewards)
    {
        foreach(FeederCard card in rewards.Keys)
        {
            Session.Instance.Player.AddFeederCard(card, true, rewards[card], false);
            ReceivedRewardsManager.Instance.AddFeederCardReward(giver, card, rewards[card]);
            Analytics.OnGiveFeederCardReward(card, rewards[card], giver);
        }
    }
}
