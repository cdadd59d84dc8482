/*
 * Tells whether a milestone's reward components include a given crafting material, feeder card or
 * wildcard, matching resources by Id.
 */
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// A reward tier reached at a score; its prizes are the reward components beside it.
/// </summary>
public class MilestoneReward : ConfigResource
{
	[JsonProperty]
	public int score;

	public bool ContainsMaterial(CraftingMaterial material)
	{
		// A material counts either as a plain Reward of type CraftingMaterial or as any entry in a
		// CraftingMaterialReward's drop table.
		return GetComponents<Reward>().Any(x => x.rewardType == Reward.RewardType.CraftingMaterial && x.craftingMaterial != null && x.craftingMaterial.Id == material.Id)
			|| GetComponents<CraftingMaterialReward>().Any(x => x.dropRates.Exists(d => d.reward != null && d.reward.Id == material.Id));
	}

	public bool ContainsFeederCard(GoToRelevantDungeonUI.FeederCardRequirements requirements)
	{
		// Without a specific rarity, any feeder card reward matches. Otherwise a previewable
		// reward is judged by its fixed card's rarity when it gives one, and by its own rarity
		// when it does not.
		return GetComponents<PreviewableFeederCardReward>().Any(x => !requirements.SpecificRarity || (x.giveSpecificCard ? x.card.rarity : x.rarity) == requirements.Rarity)
			|| GetComponents<RewardContainer>().Any(x => x.IsFeederCard() && x.feederCard != null && (!requirements.SpecificRarity || x.feederCard.rarity == requirements.Rarity));
	}

	public bool ContainsWildcard(Wildcard wildcard)
	{
		return GetComponents<RewardContainer>().Any(x => x.IsWildcard() && x.wildcard != null && x.wildcard.Id == wildcard.Id);
	}
}
