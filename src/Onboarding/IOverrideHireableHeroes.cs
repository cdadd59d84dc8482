namespace Onboarding
{
	// Marks an onboarding step that controls which heroes can be hired while it is active.
	public interface IOverrideHireableHeroes
	{
		bool IsAllowedToHire(Archetype a);
	}
}
