/// <summary>
/// Objective to hold an amount of gold: each gold collection moves progress to the player's current
/// gold total.
/// </summary>
public class ObjectiveHaveGold : ObjectiveGold
{
    public override string Description
    {
        get { return string.Format(StringExtension.Localise("Have {0} Gold", "QS_HAVE_GOLD"), quantity); }
    }

    public override int OnCollectGold(int amount)
    {
        return AddProgress(Session.Instance.Player.Gold - Progress);
    }
}
