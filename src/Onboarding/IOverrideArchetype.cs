using System.Collections.Generic;

namespace Onboarding
{
	/// <summary>
	/// An onboarding step that alters a combatant's private copy of its archetype and picks its
	/// abilities.
	/// </summary>
	public interface IOverrideArchetype
	{
		void OverrideArchetype(Archetype archetype);
		List<ArchetypeAbility> GetEquippedAbilities(Archetype archetype);
	}
}
