/*
 * A store item duration that carries a discount percentage, a discounted cost and a sort order.
 */
using Newtonsoft.Json;

public class Discount : StoreItemDuration
{
	[JsonProperty]
	public int discountPercentage;

	[JsonProperty]
	public int discountedCost;

	[JsonProperty]
	public float order;
}
