/// <summary>
/// What a percentage-based damage or heal is a percentage of.
/// </summary>
public enum EPercentageType
{
	BaseEffect,
	CasterMaxHp,
	TargetMaxHP
}
