/// <summary>
/// Where props, effects and text attach; the first thirteen index Performer's attachment table.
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
