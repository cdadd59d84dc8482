/*
 * Describes one randomly drawn reward loaded from JSON config: a reward category, a rarity and a
 * quantity, which can be narrowed to a card type or an element. The private predicates are named
 * in the AdvancedInspector Inspect attributes, so the editor shows card type only for battle cards
 * and the element fields only when the gauntlet flag is off.
 */
using AdvancedInspector;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public class RandomRewardSet : ConfigResource
{
	public enum RewardSetType
	{
		EvolutionMaterial,
		HeroRune,
		HeroCrystal,
		BoosterCard,
		BattleCard
	}

	[JsonProperty("rewardSet")]
	[JsonConverter(typeof(StringEnumConverter))]
	public RewardSetType RewardSet;
	
	[JsonProperty("rarity")]
	public Card.ECardRarity Rarity;
	
	[Inspect("IsCard")]
	[JsonProperty("specificCardType")]
	public bool SpecificCardType;

	[Inspect("HasSpecificCardType")]
	[JsonProperty("cardType")]
	public Card.ECardType CardType;

	[JsonProperty]
	public bool isGauntletElement = false;

	[JsonProperty("specificElement")]
	[Inspect("IsNotGauntletElement")]
	public bool SpecificElement;

	[Inspect("HasSpecificElement")]
	[JsonProperty("element")]
	public Card.ECardElement Element;
	
	[JsonProperty("quantity")]
	public int Quantity;

	private bool IsCard()
	{
		return RewardSet == RewardSetType.BattleCard;
	}

	private bool IsNotGauntletElement()
	{
		return !isGauntletElement;
	}

	/// <summary>
	/// Element applies only when a specific element is requested and the gauntlet flag is off. If
	/// either condition fails, it is hidden.
	/// </summary>
	private bool HasSpecificElement()
	{
		return SpecificElement && !isGauntletElement;
	}

	private bool HasSpecificCardType()
	{
		return IsCard() && SpecificCardType;
	}
}
