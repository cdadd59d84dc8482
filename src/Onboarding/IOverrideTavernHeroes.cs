namespace Onboarding
{
	/// <summary>
	/// An onboarding step that restricts the tavern (hire or upgrade screen) to one archetype.
	/// </summary>
	public interface IOverrideTavernHeroes
	{
		bool RestrictTavernHeroes(bool hiring);
		Archetype GetAllowedArchetype(bool hiring);
	}
}
