/*
 * Data-only effect naming a status effect type under the immuneTo key.
 */
using UnityEngine;
using Newtonsoft.Json;

public class Immune : CardEffectBase
{
	[JsonProperty("immuneTo")]
	public Card.ECardEffect ImmuneTo;
}
