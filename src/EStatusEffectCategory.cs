// Groups of status effects that cures and resistances act on.
public enum EStatusEffectCategory
{
	StatusEffect,
	DoT,
	DeBuff,
	Weakening,
	All
}
