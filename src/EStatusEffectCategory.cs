/// <summary>
/// Groups of status effects that cures and resistances act on.
/// </summary>
public enum EStatusEffectCategory
{
	StatusEffect,
	DoT,
	DeBuff,
	Weakening,
	All
}
