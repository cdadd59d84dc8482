/// <summary>
/// Guild goal: collect the guild gift box a number of times.
/// </summary>
public class ObjectiveCollectGiftBoxGuild : ObjectiveBase
{
	public override string Description
	{
		get { return string.Format("QS_COLLECT_GIFT_BOX_GUILD".Localise(), quantity); }
	}

	public int OnCollectGiftBoxGuild()
	{
		return AddProgress(1);
	}

	public override void Go()
	{
		WorldMap.Instance.GoToMainMap();
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Guild);
	}
}
