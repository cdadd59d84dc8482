/*
 * Fills a layout with an offer's reward tiles, each built through RewardCollection with its
 * quantity shown on it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Layout of an offer's content: one reward tile per card, feeder card, wildcard and material, then
/// the gold.
/// </summary>
public class OfferContentUI : MonoBehaviour
{
	public Transform layout;

	public void SetContent(Dictionary<Card, int> cards, Dictionary<FeederCard, int> feederCards, Dictionary<Wildcard, int> wildcards, Dictionary<CraftingMaterial, int> materials, int gold)
	{
		foreach (var c in cards)
			RewardCollection.CreateCardGO(c.Key, c.Key.CardRarity, false, true, c.Value).transform.SetParent(layout, false);
		foreach (var f in feederCards)
			RewardCollection.CreateFeederCardGO(f.Key, false, true, f.Value).transform.SetParent(layout, false);
		foreach (var w in wildcards)
			RewardCollection.CreateWildcardGO(w.Key, false, true, w.Value).transform.SetParent(layout, false);
		foreach (var m in materials)
			RewardCollection.CreateMaterialGO(m.Key, false, true, m.Value).transform.SetParent(layout, false);
		// Gold has no resource of its own, so it uses the generic Gold tile and appears only when
		// positive.
		if (gold > 0)
			RewardCollection.CreateGenericRewardGO(Reward.RewardType.Gold, false, true, gold).transform.SetParent(layout, false);
	}
}
