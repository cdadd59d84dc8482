namespace Onboarding
{
	/// <summary>
	/// An onboarding step that keeps map locations locked while it runs.
	/// </summary>
	public interface IDisableMapItems
	{
		bool IsDisabled(FrontEnd.MapLocation location);
	}
}
