using Newtonsoft.Json;

/// <summary>
/// Guild goal: donate booster cards to guild members, of one element when specificElement is set.
/// </summary>
public class ObjectiveDonateBoostersGuild : ObjectiveBase
{
	[JsonProperty]
	public bool specificElement = false;
	[JsonProperty]
	public Card.ECardElement element;

	public override string Description
	{
		get
		{
			if (specificElement)
			{
				return string.Format("QS_DONATE_BOOSTER_OF_ELEMENT".Localise(), ("ELEMENT_" + element.ToString().ToUpper()).Localise(), quantity);
			}
			return string.Format("QS_DONATE_BOOSTER".Localise(), quantity);
		}
	}

	public int OnDonateBoostersGuild(Card.ECardElement element)
	{
		if (!specificElement || element == this.element)
		{
			return AddProgress(1);
		}
		return 0;
	}

	public override void Go()
	{
		WorldMap.Instance.GoToMainMap();
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Guild);
	}
}
