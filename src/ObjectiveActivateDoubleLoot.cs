/// <summary>
/// Daily quest goal: switch on double loot (a VIP perk) a number of times.
/// </summary>
public class ObjectiveActivateDoubleLoot : ObjectiveBase
{
	public override string Description
	{
		get { return string.Format(StringExtension.Localise("Activate Double Loot", "DM_ACTIVATE_DOUBLE_LOOT"), quantity); }
	}

	public int OnDoubleLootActivated()
	{
		return AddProgress(1);
	}

	public override void Go()
	{
		Shop.Instance.OpenShop(ShopUI.ShopContentFilter.VIP, "quest");
	}
}
