/// <summary>
/// Gold-collecting objective: every collected amount is added to progress, and the description
/// shows the target quantity.
/// </summary>
public class ObjectiveCollectGold : ObjectiveGold
{
	public override string Description
	{
		get
		{
			return string.Format(StringExtension.Localise("Collect {0} Gold", "QS_COLLECT_GOLD"), quantity);
		}
	}

	public override int OnCollectGold(int amount)
	{
		return AddProgress(amount);
	}
}
