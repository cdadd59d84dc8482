/*
 * Rebuilds a received-rewards panel. GenerateUI clears the old reward children, pulls each reward
 * category for the given clients from ReceivedRewardsManager and hands them to
 * ownRewardCollection, revealing them at once when large is set. SetupDismissButtons wires one
 * callback to the dimmer or to this object's own Button, plus tapToContinue.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RewardsReceivedUI : MonoBehaviour
{
	public Image window;

	public Image titleBG;

	public TextMeshProUGUI title;

	public HorizontalLayoutGroup rewards;

	public Button dimmer;

	public RewardCollection ownRewardCollection;

	public Button tapToContinue;

	public bool addBG;

	public bool large;

	public RewardsReceivedUI()
	{
	}

	public virtual void GenerateUI(string client)
	{
		GenerateUI(new List<string>
		{
			client
		});
	}

	public virtual void GenerateUI(List<string> clients)
	{
		if (rewards && rewards.transform)
		{
			foreach (Transform rewardChild in rewards.transform)
			{
				// Destroy is deferred to the end of the frame, so the old children still exist
				// while the rest of this call runs.
				UnityEngine.Object.Destroy(rewardChild.gameObject);
			}
		}
		Dictionary<Reward.RewardType, int> receivedRewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(clients);
		Dictionary<Card, int> cardRewards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(clients);
		Dictionary<FeederCard, int> feederCardRewards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(clients);
		Dictionary<Wildcard, int> wildcardRewards = Singleton<ReceivedRewardsManager>.Instance.GetWildcardRewards(clients);
		Dictionary<CraftingMaterial, int> craftingMaterialRewards = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(clients);
		Dictionary<ArenaSeasonTitle, int> arenaSeasonTitleRewards = Singleton<ReceivedRewardsManager>.Instance.GetArenaSeasonTitleRewards(clients);
		if (ownRewardCollection)
		{
			ownRewardCollection.Clear();
			// The four null slots receive no data from this panel; only the six dictionaries
			// fetched above are passed in.
			ownRewardCollection.Initialise(receivedRewards, null, feederCardRewards, wildcardRewards, null, craftingMaterialRewards, cardRewards, null, null, arenaSeasonTitleRewards, addBG, true, large);
			if (large)
			{
				ownRewardCollection.Layout(false);
				ownRewardCollection.Reveal(ownRewardCollection.RewardAppearTime, ownRewardCollection.PerRewardDelay, ownRewardCollection.rewardAudio, null, delegate
				{
				}, 0f, 0);
			}
		}
	}

	public void SetupDismissButtons(Action action)
	{
		if (dimmer != null)
		{
			// Listeners are removed first so that repeated calls replace the action instead of
			// stacking it; the dimmer takes priority over a Button on this object.
			dimmer.onClick.RemoveAllListeners();
			dimmer.onClick.AddListener(delegate
			{
				action();
			});
		}
		else if (GetComponent<Button>() != null)
		{
			GetComponent<Button>().onClick.RemoveAllListeners();
			GetComponent<Button>().onClick.AddListener(delegate
			{
				action();
			});
		}
		if (tapToContinue != null)
		{
			tapToContinue.onClick.RemoveAllListeners();
			tapToContinue.onClick.AddListener(delegate
			{
				action();
			});
		}
	}
}
