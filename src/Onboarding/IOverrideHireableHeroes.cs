namespace Onboarding
{
	/// <summary>
	/// Marks an onboarding step that controls which heroes can be hired while it is active.
	/// </summary>
	public interface IOverrideHireableHeroes
	{
		bool IsAllowedToHire(Archetype a);
	}
}
