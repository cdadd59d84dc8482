// Kind of weapon a WeaponAttacher holds; performers sort their weapons by it.
public enum WeaponClass
{
	Unarmed,
	Shield
}
