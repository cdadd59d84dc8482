/// <summary>
/// Daily quest goal: switch on bonus loot (a VIP perk) a number of times.
/// </summary>
public class ObjectiveActivateBonusLoot : ObjectiveBase
{
	public override string Description
	{
		get { return string.Format(StringExtension.Localise("Activate Bonus Loot", "DM_ACTIVATE_BONUS_LOOT"), quantity); }
	}

	public int OnBonusLootActivated()
	{
		return AddProgress(1);
	}

	public override void Go()
	{
		Shop.Instance.OpenShop(ShopUI.ShopContentFilter.VIP, "quest");
	}
}
