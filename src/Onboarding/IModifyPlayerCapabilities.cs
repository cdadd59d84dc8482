namespace Onboarding
{
	// An onboarding step that limits what the player's combatants may do in battle.
	public interface IModifyPlayerCapabilities
	{
		bool CanPerk();
	}
}
