/// <summary>
/// Points on a performer or in the arena that props, effects and text attach to. The first
/// thirteen index Performer's attachment table; the rest are resolved separately.
/// </summary>
public enum AttachmentPoint
{
	Root,
	BattleStance,
	Hip,
	LeftHand,
	RightHand,
	Head,
	ProjectileTarget,
	Custom,
	BattleCentre,
	TextRoot,
	TowardEnemyTeamCentre,
	FriendlyTeamCentre,
	EnemyTeamCentre,
	Weapon,
	WeaponTip,
	SecondaryWeapon,
	SecondaryWeaponTip,
	ArenaCentre,
	None,
	Invalid
}
