/*
 * Builds one milestone entry in a reward list. It sums the reward components on the assigned
 * MilestoneReward into totals for each kind of reward, hands those totals to two RewardCollection
 * views (general rewards and card rewards), and then desaturates everything it drew.
 * MilestoneReward must be set before Populate runs. Populate must run before SetDesaturation,
 * because Populate creates the two lists that SetDesaturation walks. isReadyToDisplay lets an
 * on-demand loader wait until both collections report ready.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MilestoneRewardUI : MonoBehaviour, IOnDemandDisplayStatus
{
    public TextMeshProUGUI title;
    public Image tick;
    public Image pointsIcon;
    public Image background;
    public RewardCollection rewardCollection;
    public RewardCollection cardRewardCollection;
    
    /// <summary>
    /// Desaturation applied to every item, card and the root image when Populate runs;
    /// SetDesaturation can later replace it.
    /// </summary>
    public float inactiveDesat;

    /// <summary>
    /// Filled by Populate with the root UIDesaturate plus one for each RewardUI child, and null
    /// until Populate runs.
    /// </summary>
    List<UIDesaturate> itemDesaturations;
    List<CardButtonNew> cardDesaturations;

    public MilestoneReward MilestoneReward { get; set; }

    private void Start()
    {
    }

    /// <summary>
    /// A collection that is not assigned counts as ready, so an entry with neither collection is
    /// ready at once.
    /// </summary>
    public bool isReadyToDisplay
    {
        get
        {
            if (rewardCollection && rewardCollection.isReadyToDisplay == false) return false;

            if (cardRewardCollection && cardRewardCollection.isReadyToDisplay == false) return false;

            return true;
        }
    }

    public virtual void Populate()
    {
        // The localised format string receives the milestone score as its first argument.
        title.text = string.Format("ARENA_MILESTONE_TITLE".Localise(), MilestoneReward.score);

        // Recreated on every Populate, so a repeat call does not keep entries from an earlier
        // pass.
        itemDesaturations = new List<UIDesaturate>();
        cardDesaturations = new List<CardButtonNew>();

        PopulateRewards();
        // The root object is expected to carry a UIDesaturate, since the result is added and used
        // directly.
        UIDesaturate mgImgDesat = GetComponent<UIDesaturate>();
        itemDesaturations.Add(mgImgDesat);

        mgImgDesat.AddMissingDefaultStateItems();
        mgImgDesat.SetDesaturation(inactiveDesat);

        // The child scans below run after both collections are populated, so they see whatever
        // card buttons and RewardUI children exist under this object at that point.
        PopulateCardRewards();
        CardButtonNew[] cardContrls = GetComponentsInChildren<CardButtonNew>();
        foreach (CardButtonNew card in cardContrls)
        {
            card.Desaturate = true;
            card.DesaturateAmount = inactiveDesat;
            cardDesaturations.Add(card);
        }

        // RewardUI children without a UIDesaturate get one added, so every reward item can be
        // dimmed the same way.
        RewardUI[] rewardUis = GetComponentsInChildren<RewardUI>();
        foreach (RewardUI rewardUi in rewardUis)
        {
            UIDesaturate desaturate = rewardUi.GetComponent<UIDesaturate>();
            if (desaturate == null)
            {
                desaturate = rewardUi.gameObject.AddComponent<UIDesaturate>();
            }
            desaturate.SetDesaturation(inactiveDesat);
            itemDesaturations.Add(desaturate);
        }
    }

    public void SetDesaturation(float amount)
    {
        foreach(UIDesaturate item in itemDesaturations)
        {
            item.SetDesaturation(amount);
        }
        foreach (CardButtonNew item in cardDesaturations)
        {
            item.DesaturateAmount = amount;
        }
    }

    /// <summary>
    /// Does nothing unless both rewardCollection and MilestoneReward are assigned; otherwise it
    /// clears the collection and rebuilds it from the components on the milestone.
    /// </summary>
    protected void PopulateRewards()
    {
        if (rewardCollection && MilestoneReward)
        {
            rewardCollection.Clear();
            var RewardTypes = new Dictionary<Reward.RewardType, int>();
            var CrafingMaterialRewards = new Dictionary<CraftingMaterial, int>();

            Reward[] rewards = MilestoneReward.GetComponents<Reward>();

            // Rewards are merged by key: crafting-material rewards by material, everything else by
            // reward type. Two rewards of one type returning 50 and 25 from GetReward become a
            // single entry of 75.
            foreach (Reward reward in rewards)
            { 
                if (reward.rewardType == Reward.RewardType.CraftingMaterial)
                {
                    if (CrafingMaterialRewards.ContainsKey(reward.craftingMaterial) == true)
                    {
                        CrafingMaterialRewards[reward.craftingMaterial] += reward.GetReward();
                    }
                    else
                    {
                        CrafingMaterialRewards.Add(reward.craftingMaterial, reward.GetReward());
                    }
                    continue;
                }

                if (RewardTypes.ContainsKey(reward.rewardType) == true)
                {
                    RewardTypes[reward.rewardType] += reward.GetReward();
                }
                else
                {
                    RewardTypes.Add(reward.rewardType, reward.GetReward());
                }
            }

            
            // Holds the CraftingMaterialReward components flagged dontShowIndividualMaterials;
            // they are passed whole instead of being expanded into their materials.
            List<CraftingMaterialReward> nonMaterialReward = new List<CraftingMaterialReward>();
            CraftingMaterialReward[] materialRewards = MilestoneReward.GetComponents<CraftingMaterialReward>();

            foreach (CraftingMaterialReward reward in materialRewards)
            {
                if (reward.dontShowIndividualMaterials == true)
                {
                    nonMaterialReward.Add(reward);
                    continue;
                }
                
                // Each material named in a drop rate is added with -1 only when absent, so a
                // material also given by a direct Reward keeps its summed amount; null drop-rate
                // entries are skipped.
                foreach(DropRateBasedReward<CraftingMaterial>.DropRate rate in reward.dropRates)
                {
                    if(rate.reward != null && CrafingMaterialRewards.ContainsKey(rate.reward) == false)
                    {
                        CrafingMaterialRewards.Add(rate.reward, -1);
                    }
                }
            }

            Dictionary<Wildcard, int> wildcardRewards = new Dictionary<Wildcard, int>();

            // Only containers that report IsWildcard are counted, and their quantities are summed
            // for each wildcard starting from 0.
            RewardContainer[] container = MilestoneReward.GetComponents<RewardContainer>();
            foreach (RewardContainer item in container)
            {
                if (item.IsWildcard())
                {
                    if (wildcardRewards.ContainsKey(item.wildcard) == false)
                    {
                        wildcardRewards.Add(item.wildcard, 0);
                    }
                    wildcardRewards[item.wildcard] += item.quantity;
                }
            }

            List<PreviewableCraftingMaterialReward> previewCraftingRewards = new List<PreviewableCraftingMaterialReward>(MilestoneReward.GetComponents<PreviewableCraftingMaterialReward>());

            // Passes the reward-type, wildcard, material, previewable-material and
            // flagged-material data; the card slots stay null because cards go to
            // cardRewardCollection.
            rewardCollection.Initialise(RewardTypes, null, null, wildcardRewards, null, CrafingMaterialRewards, null, previewCraftingRewards, nonMaterialReward, null, true, true, false);
        }
    }

    /// <summary>
    /// Uses the same guard as PopulateRewards, but fills cardRewardCollection with previewable card
    /// and feeder card rewards.
    /// </summary>
    public void PopulateCardRewards()
    {
        if (cardRewardCollection && MilestoneReward)
        {
            cardRewardCollection.Clear();
            var CardRewards = new Dictionary<PreviewableCardReward, int>();

            PreviewableCardReward[] cardRewards = MilestoneReward.GetComponents<PreviewableCardReward>();

            // The dictionary key is the reward component itself, so amounts merge only when the
            // same key appears twice; otherwise each component keeps its own quantity.
            foreach (PreviewableCardReward reward in cardRewards)
            {
                if (CardRewards.ContainsKey(reward) == true)
                {
                    CardRewards[reward] += reward.quantity;
                }
                else
                {
                    CardRewards.Add(reward, reward.quantity);
                }
            }

            var FeederCardRewards = new Dictionary<PreviewableFeederCardReward, int>();

            PreviewableFeederCardReward[] feederCardRewards = MilestoneReward.GetComponents<PreviewableFeederCardReward>();

            foreach (PreviewableFeederCardReward reward in feederCardRewards)
            {
                if (FeederCardRewards.ContainsKey(reward) == true)
                {
                    FeederCardRewards[reward] += (reward.quantity);
                }
                else
                {
                    FeederCardRewards.Add(reward, (reward.quantity));
                }
            }

            cardRewardCollection.Initialise(null, CardRewards, null, null, FeederCardRewards, null, null, null, null, null, false, true, true);
        }
    }
}
