/// <summary>
/// Goal: complete a number of bounties.
/// </summary>
public class ObjectiveCompleteBounty : ObjectiveBase
{
	public override string Description
	{
		get { return string.Format(StringExtension.Localise("Complete {0} Bounties", "DM_COMPLETE_BOUNTIES"), quantity); }
	}

	public int OnBountyCompleted(string bountyId)
	{
		// Every completed bounty adds one; the id is not checked.
		return AddProgress(1);
	}

	public override void Go()
	{
		WorldMap.Instance.GoToMainMap();
		// Switches to the main map, then opens the bounty location as if it had been tapped.
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Bounty);
	}
}
