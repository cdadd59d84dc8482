/*
 * Quest objective that counts feeder cards gained, either of any rarity or of one rarity only; Go
 * opens the dungeon picker with the same filter.
 */
using Newtonsoft.Json;

/// <summary>
/// Goal: collect a number of feeder cards, of one rarity when specificRarity is set.
/// </summary>
public class ObjectiveFeederCards : ObjectiveBase
{
	[JsonProperty]
	public bool specificRarity = false;
	[JsonProperty]
	public Card.ECardRarity rarity;

	public override string Description
	{
		get
		{
			if (specificRarity)
			{
				return string.Format(StringExtension.Localise("Collect {0} {1} feeder cards", "QS_COLLECT_FEEDER_CARDS_RARITY"), quantity, Card.GetRarityString(rarity));
			}
			return string.Format(StringExtension.Localise("Collect {0} feeder cards", "QS_COLLECT_FEEDER_CARDS"), quantity);
		}
	}

	public virtual int OnAddFeederCard(FeederCard c)
	{
		// When specificRarity is false, rarity is ignored and every feeder card adds one.
		if (!specificRarity || c.rarity == rarity)
		{
			return AddProgress(1);
		}
		return 0;
	}

	public override void Go()
	{
		// SetUpTeam is handed to the picker as its callback; both rarity settings are passed on
		// unchanged.
		GoToRelevantDungeonUI.Open(delegate { SetUpTeam(); }, specificRarity, rarity);
	}
}
