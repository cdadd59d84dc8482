using System.Collections.Generic;

namespace Onboarding
{
	// An onboarding step that alters a combatant's private copy of its archetype and picks its abilities.
	public interface IOverrideArchetype
	{
		void OverrideArchetype(Archetype archetype);
		List<ArchetypeAbility> GetEquippedAbilities(Archetype archetype);
	}
}
