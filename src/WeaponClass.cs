/// <summary>
/// Kind of weapon a WeaponAttacher holds; performers sort their weapons by it.
/// </summary>
public enum WeaponClass
{
	Unarmed,
	Shield
}
