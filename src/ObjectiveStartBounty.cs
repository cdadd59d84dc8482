/// <summary>
/// Goal: send heroes on a number of bounties.
/// </summary>
public class ObjectiveStartBounty : ObjectiveBase
{
	public override string Description
	{
		get { return string.Format(StringExtension.Localise("Dispatch {0} Bounties", "DM_DISPATCH_BOUNTIES"), quantity); }
	}

	public int OnBountyStarted(string bountyId)
	{
		return AddProgress(1);
	}

	public override void Go()
	{
		WorldMap.Instance.GoToMainMap();
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Bounty);
	}
}
