/*
 * Counts gold conversions, one progress each. When multiUse is set, only conversions reported as
 * multi-use count; otherwise any conversion does. Go opens the conversion screen only after the
 * ShopUnlocked onboarding step is completed.
 */
using Newtonsoft.Json;


public class ObjectiveGoldConversion : ObjectiveBase
{
	[JsonProperty]
	public bool multiUse;

	public override string Description
	{
		get
		{
			if (multiUse)
			{
				return string.Format(StringExtension.Localise("OBJECTIVE_GOLD_CONVERSION_MULTI_USE"), quantity);
			}
			return string.Format(StringExtension.Localise("OBJECTIVE_GOLD_CONVERSION"), quantity);
		}
	}

	public int OnConvertGold(bool multi_use)
	{
		if (!multi_use && multiUse)
		{
			return 0;
		}
		return AddProgress(1);
	}

	public override void Go()
	{
		if (SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("ShopUnlocked"))
		{
			SingletonConfig<GoldConversion>.Instance.Open();
		}
	}
}
