namespace Onboarding
{
	// An onboarding step that restricts the tavern (hire or upgrade screen) to one archetype.
	public interface IOverrideTavernHeroes
	{
		bool RestrictTavernHeroes(bool hiring);
		Archetype GetAllowedArchetype(bool hiring);
	}
}
