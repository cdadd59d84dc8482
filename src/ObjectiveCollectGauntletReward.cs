/// <summary>
/// Gauntlet goal: collect room rewards a number of times, on one floor when specificFloor is set.
/// </summary>
public class ObjectiveCollectGauntletReward : ObjectiveGauntlet
{
	public override string Description
	{
		get
		{
			if (specificFloor)
			{
				return string.Format("Collect {0} rewards in floor {1} of the Gauntlet.".Localise("QS_COLLECT_GAUNTLET_REWARDS_FLOOR"), quantity, floor + 1);
			}
			return string.Format("Collect {0} rewards of the Gauntlet.".Localise("QS_COLLECT_GAUNTLET_REWARDS"), quantity);
		}
	}

	public virtual int OnCollectGauntletRewards(int gauntlet_floor, int room)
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
