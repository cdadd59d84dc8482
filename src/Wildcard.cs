/*
 * Describes a wildcard config resource, with rarity, sale gold and id mapped to JSON.
 */
using Newtonsoft.Json;

public class Wildcard : ConfigResource
{
	[JsonProperty]
	public Card.ECardRarity rarity;

	[JsonProperty]
	public int saleGoldAmount;

	public string title;

	public string description;

	public OnDemandSprite sprite;

	[JsonProperty("id")]
	private string jsonId => base.Id;
}
