/*
 * Configuration data for a crafting material, deserialised from JSON, holding its rarity, element,
 * gold costs and where it may be offered.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

public class CraftingMaterial : ConfigResource
{
	public enum MaterialType
	{
		HeroCrystal,
		HeroRune,
		EvolutionMaterial
	}

	[JsonProperty]
	public string materialName;

	[JsonProperty]
	public Card.ECardRarity rarity;

	[JsonProperty]
	public Card.ECardElement element;

	[Help(AdvancedInspector.HelpType.Info, "This is the gold cost to use one of this material for evolution")]
	[JsonProperty]
	public int goldCostToUse;

	[JsonProperty]
	public int goldSalePrice;

	public OnDemandSprite onDemandUISprite;

	/// <summary>
	/// Serialised as the enum's name rather than its number.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	[JsonProperty]
	public MaterialType materialType;

	[JsonProperty]
	public bool availableInShop;

	[Inspect("AvailableInShop")]
	[JsonProperty]
	public bool availableInRandomRewards;

	public bool AvailableInShop()
	{
		return availableInShop;
	}

	public bool AvailableInRandomRewards()
	{
		// Random rewards require both availableInRandomRewards and availableInShop to be set.
		if (availableInRandomRewards)
		{
			return AvailableInShop();
		}
		return false;
	}

	public float EvolutionWeight
	{
		get
		{
			// The rarity's underlying integer indexes the CardManager's weight array, so the array
			// needs an entry for each rarity value.
			return SingletonConfig<CardManager>.Instance.evolutionMaterialStatIncreaseWeights[(int)rarity];
		}
	}

	public override string ToString()
	{
		return $"{rarity} : {materialName.Localise()}";
	}
}
