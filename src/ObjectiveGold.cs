/// <summary>
/// Base for gold goals; subclasses decide how a gold pickup becomes progress.
/// </summary>
public abstract class ObjectiveGold : ObjectiveBase
{
	public abstract int OnCollectGold(int amount);

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(delegate { SetUpTeam(); });
	}
}
