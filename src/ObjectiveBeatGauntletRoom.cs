/// <summary>
/// Gauntlet goal: beat a number of rooms, on one floor when specificFloor is set.
/// </summary>
public class ObjectiveBeatGauntletRoom : ObjectiveGauntlet
{
	public override string Description
	{
		get
		{
			if (specificFloor)
			{
				return string.Format("Beat {0} rooms in floor {1} of the Gauntlet.".Localise("QS_GAUNTLET_ROOMS_FLOOR"), quantity, floor + 1);
			}
			return string.Format("Beat {0} rooms of the Gauntlet.".Localise("QS_GAUNTLET_ROOMS"), quantity);
		}
	}

	public int OnBeatGauntletRoom(int room, int gauntlet_floor)
	{
		if (!specificFloor || gauntlet_floor == floor)
		{
			return AddProgress(1);
		}
		return 0;
	}

	public override void Go()
	{
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.DoomTower);
	}
}
