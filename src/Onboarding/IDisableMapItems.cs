namespace Onboarding
{
	// An onboarding step that keeps map locations locked while it runs.
	public interface IDisableMapItems
	{
		bool IsDisabled(FrontEnd.MapLocation location);
	}
}
