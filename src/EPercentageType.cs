// What a percentage-based damage or heal is a percentage of.
public enum EPercentageType
{
	BaseEffect,
	CasterMaxHp,
	TargetMaxHP
}
