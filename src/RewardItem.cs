/*
 * Holds one reward entry: a quantity, a Reward.RewardType value and nine typed fields that can
 * each hold a reward object. AddReward routes a value of any type into the matching field, and
 * GetTypeName reports which field is in use. Equality and hashing combine the quantity, the enum
 * and every typed field that is set. The copy constructor copies all fields from another item.
 */
using System;
using UnityEngine;

[Serializable]
public class RewardItem
{
	public int rewardQuantity;

	/// <summary>
	/// Always holds a value, defaulting to the enum's zero value; GetTypeName reports it only when
	/// all nine typed fields are null, but equality and hashing always include it.
	/// </summary>
	public Reward.RewardType reward;

	public PreviewableCardReward previewable_card_reward;

	public FeederCard feeder_card_reward;

	public Wildcard wildcard_reward;

	public PreviewableFeederCardReward previewable_feeder_card_reward;

	public CraftingMaterial crafting_material_reward;

	public Card card_reward;

	public PreviewableCraftingMaterialReward previewable_crafting_material_reward;

	public CraftingMaterialReward material_reward_component;

	public ArenaSeasonTitle arena_season_title;

	public RewardItem()
	{
	}

	/// <summary>
	/// Assigns every field from other one by one; passing null throws a NullReferenceException on
	/// the first read.
	/// </summary>
	public RewardItem(RewardItem other)
	{
		rewardQuantity = other.rewardQuantity;
		reward = other.reward;
		previewable_card_reward = other.previewable_card_reward;
		feeder_card_reward = other.feeder_card_reward;
		wildcard_reward = other.wildcard_reward;
		previewable_feeder_card_reward = other.previewable_feeder_card_reward;
		crafting_material_reward = other.crafting_material_reward;
		card_reward = other.card_reward;
		previewable_crafting_material_reward = other.previewable_crafting_material_reward;
		material_reward_component = other.material_reward_component;
		arena_season_title = other.arena_season_title;
	}

	/// <summary>
	/// Always overwrites rewardQuantity, then stores the reward in the first field whose type test
	/// matches, in the order below. Fields other than the chosen one keep their previous values,
	/// and a value matching no branch changes only the quantity.
	/// </summary>
	public void AddReward<T>(T ambiguousReward, int quantity)
	{
		rewardQuantity = quantity;
		if (ambiguousReward is Reward.RewardType)
		{
			// A generic T cannot be cast straight to an enum, so the value is boxed to object
			// first and then unboxed.
			reward = (Reward.RewardType)(object)ambiguousReward;
		}
		else if (ambiguousReward is PreviewableCardReward)
		{
			previewable_card_reward = ambiguousReward as PreviewableCardReward;
		}
		else if (ambiguousReward is FeederCard)
		{
			feeder_card_reward = ambiguousReward as FeederCard;
		}
		else if (ambiguousReward is Wildcard)
		{
			wildcard_reward = ambiguousReward as Wildcard;
		}
		else if (ambiguousReward is PreviewableFeederCardReward)
		{
			previewable_feeder_card_reward = ambiguousReward as PreviewableFeederCardReward;
		}
		else if (ambiguousReward is CraftingMaterial)
		{
			crafting_material_reward = ambiguousReward as CraftingMaterial;
		}
		else if (ambiguousReward is Card)
		{
			card_reward = ambiguousReward as Card;
		}
		else if (ambiguousReward is PreviewableCraftingMaterialReward)
		{
			previewable_crafting_material_reward = ambiguousReward as PreviewableCraftingMaterialReward;
		}
		else if (ambiguousReward is CraftingMaterialReward)
		{
			material_reward_component = ambiguousReward as CraftingMaterialReward;
		}
		else if (ambiguousReward is ArenaSeasonTitle)
		{
			arena_season_title = ambiguousReward as ArenaSeasonTitle;
		}
	}

	/// <summary>
	/// Returns the name of the first non-null typed field in a fixed order, so if several are set
	/// the earlier one wins. With none set it falls back to the enum; for example, reward set to a
	/// member named X gives "Reward.RewardType:X".
	/// </summary>
	public string GetTypeName()
	{
		if (previewable_card_reward != null)
		{
			return "previewable_card_reward";
		}
		if (feeder_card_reward != null)
		{
			return "feeder_card_reward";
		}
		if (wildcard_reward != null)
		{
			return "wildcard_reward";
		}
		if (previewable_feeder_card_reward != null)
		{
			return "previewable_feeder_card_reward";
		}
		if (crafting_material_reward != null)
		{
			return "crafting_material_reward";
		}
		if (card_reward != null)
		{
			return "card_reward";
		}
		if (previewable_crafting_material_reward != null)
		{
			return "previewable_crafting_material_reward";
		}
		if (material_reward_component != null)
		{
			return "material_reward_component";
		}
		if (arena_season_title != null)
		{
			return "arena_season_title";
		}
		return "Reward.RewardType:" + reward;
	}

	public override bool Equals(object obj)
	{
		// Delegates to the == operator, so two distinct instances with matching fields compare
		// equal.
		return obj is RewardItem && this == (RewardItem)obj;
	}

	public override int GetHashCode()
	{
		// Starts from the quantity and enum hashes combined with XOR, then XORs in the hash of
		// each non-null field; null fields add nothing.
		int num = rewardQuantity.GetHashCode() ^ reward.GetHashCode();
		if (previewable_card_reward != null)
		{
			num ^= previewable_card_reward.GetHashCode();
		}
		if (feeder_card_reward != null)
		{
			num ^= feeder_card_reward.GetHashCode();
		}
		if (wildcard_reward != null)
		{
			num ^= wildcard_reward.GetHashCode();
		}
		if (previewable_feeder_card_reward != null)
		{
			num ^= previewable_feeder_card_reward.GetHashCode();
		}
		if (crafting_material_reward != null)
		{
			num ^= crafting_material_reward.GetHashCode();
		}
		if (card_reward != null)
		{
			num ^= card_reward.GetHashCode();
		}
		if (previewable_crafting_material_reward != null)
		{
			num ^= previewable_crafting_material_reward.GetHashCode();
		}
		if (material_reward_component != null)
		{
			num ^= material_reward_component.GetHashCode();
		}
		if (arena_season_title != null)
		{
			num ^= arena_season_title.GetHashCode();
		}
		return num;
	}

	public static bool operator ==(RewardItem a, RewardItem b)
	{
		// Reference fields compare with their own == operators. A null side equals only another
		// null side.
		if (object.ReferenceEquals(a, null) || object.ReferenceEquals(b, null))
		{
			return object.ReferenceEquals(a, b);
		}
		return a.rewardQuantity == b.rewardQuantity && a.reward == b.reward && a.previewable_card_reward == b.previewable_card_reward && a.feeder_card_reward == b.feeder_card_reward && a.wildcard_reward == b.wildcard_reward && a.previewable_feeder_card_reward == b.previewable_feeder_card_reward && a.crafting_material_reward == b.crafting_material_reward && a.card_reward == b.card_reward && a.previewable_crafting_material_reward == b.previewable_crafting_material_reward && a.material_reward_component == b.material_reward_component && a.arena_season_title == b.arena_season_title;
	}

	public static bool operator !=(RewardItem a, RewardItem b)
	{
		if (object.ReferenceEquals(a, null) || object.ReferenceEquals(b, null))
		{
			return !object.ReferenceEquals(a, b);
		}
		// Mirrors == exactly: a null side differs from anything but another null, and otherwise
		// any single field mismatch makes the items differ.
		return a.rewardQuantity != b.rewardQuantity || a.reward != b.reward || a.previewable_card_reward != b.previewable_card_reward || a.feeder_card_reward != b.feeder_card_reward || a.wildcard_reward != b.wildcard_reward || a.previewable_feeder_card_reward != b.previewable_feeder_card_reward || a.crafting_material_reward != b.crafting_material_reward || a.card_reward != b.card_reward || a.previewable_crafting_material_reward != b.previewable_crafting_material_reward || a.material_reward_component != b.material_reward_component || a.arena_season_title != b.arena_season_title;
	}
}
