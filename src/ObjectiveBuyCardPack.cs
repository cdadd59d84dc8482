/// <summary>
/// Goal: buy a number of card packs in the shop.
/// </summary>
public class ObjectiveBuyCardPack : ObjectiveBase
{
	public override string Description
	{
		get { return string.Format("Buy {0} Card Pack(s)".Localise("QS_BUY_CARD_PACKS"), quantity); }
	}

	public int OnBuyCardPack()
	{
		return AddProgress(1);
	}

	public override void Go()
	{
		Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "quest");
	}
}
