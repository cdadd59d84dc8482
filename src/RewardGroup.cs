/*
 * Gathers the reward components attached to a MilestoneReward into one list per component type.
 * AddMilestoneRewards only appends and nothing here clears the lists, so several milestones can be
 * merged into one group.
 */
using UnityEngine;
using System.Collections.Generic;

public class RewardGroup
{
	public List<Reward> basicRewards = new List<Reward>();
	public List<RewardContainer> otherRewards = new List<RewardContainer>();
	public List<PreviewableCardReward> cardRewards = new List<PreviewableCardReward>();
	public List<PreviewableFeederCardReward> feederCardRewards = new List<PreviewableFeederCardReward>();
	public List<CraftingMaterialReward> craftingMaterialRewards = new List<CraftingMaterialReward>();
	public List<PreviewableCraftingMaterialReward> previewCrafingMaterialRewards = new List<PreviewableCraftingMaterialReward>();


	public void AddMilestoneRewards(MilestoneReward milestone) {
		// Adding the same milestone twice lists its components twice.
		basicRewards.AddRange(milestone.GetComponents<Reward>());
		otherRewards.AddRange(milestone.GetComponents<RewardContainer>());
		cardRewards.AddRange(milestone.GetComponents<PreviewableCardReward>());
		feederCardRewards.AddRange(milestone.GetComponents<PreviewableFeederCardReward>());
		craftingMaterialRewards.AddRange(milestone.GetComponents<CraftingMaterialReward>());
		previewCrafingMaterialRewards.AddRange(milestone.GetComponents<PreviewableCraftingMaterialReward>());
	}
}
