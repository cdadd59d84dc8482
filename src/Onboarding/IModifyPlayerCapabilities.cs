namespace Onboarding
{
	/// <summary>
	/// An onboarding step that limits what the player's combatants may do in battle.
	/// </summary>
	public interface IModifyPlayerCapabilities
	{
		bool CanPerk();
	}
}
