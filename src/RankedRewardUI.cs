/*
 * Fills one row of the ranked rewards list. It sets the localised title and the tier-size text
 * from the current Pit event, toggles the objects shown only for the current tier, and populates
 * the reward and card children. Every child is greyed unless this row is the player's current
 * tier. Set MilestoneReward and isCurrent before calling Populate.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class RankedRewardUI : MilestoneRewardUI
{
    public bool isCurrent { get; set; }

    public List<GameObject> onlyVisibleWhenCurrent;
	public TextMeshProUGUI tierSize;

	public UIDesaturate desaturate;

	public override void Populate()
    {
        var rankedReward = MilestoneReward as RankedReward;
        if (rankedReward)
        {
            title.text = rankedReward.title.Localise();
            if (SingletonConfig<Pit>.Instance && SingletonConfig<Pit>.Instance.CurrentEvent && SingletonConfig<Pit>.Instance.CurrentEvent.RankedRewards)
            {
                tierSize.text = SingletonConfig<Pit>.Instance.CurrentEvent.RankedRewards.GetTierSizeString(rankedReward);
            }
        }

        foreach (GameObject item in onlyVisibleWhenCurrent)
        {
            item.SetActive(isCurrent);
        }

		PopulateRewards();

		// Zero keeps the current tier in full colour, and every other row gets inactiveDesat.
		float desaturationForRewardItems = isCurrent ? 0 : inactiveDesat;

		desaturate.AddMissingDefaultStateItems();
		desaturate.SetDesaturation(desaturationForRewardItems);

		// Card rewards are populated after the row-level desaturation has been applied, so their
		// desaturation is set card by card below.
		PopulateCardRewards();

		// desaturate cards separately, as cards no longer use UIDesaturate for desaturation
		CardButtonNew[] cards = GetComponentsInChildren<CardButtonNew>();
		foreach (CardButtonNew card in cards)
		{
			card.Desaturate = true;
			card.DesaturateAmount = desaturationForRewardItems;
		}

		// desaturate the non - card rewards
		RewardUI[] rewards = GetComponentsInChildren<RewardUI>();
		foreach (RewardUI reward in rewards)
		{
			var rewardDesat = reward.GetComponent<UIDesaturate>();
			if (rewardDesat == null)
			{
				// A reward item with no UIDesaturate of its own gets one added, so it can be
				// greyed like the rest.
				rewardDesat = reward.gameObject.AddComponent<UIDesaturate>();
			}

			rewardDesat.SetDesaturation(desaturationForRewardItems);
		}
	}
}
