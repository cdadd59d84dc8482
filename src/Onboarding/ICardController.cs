namespace Onboarding
{
	// An onboarding step that decides which of the player's cards the battle shows.
	public interface ICardController
	{
		bool CanShowCards();
		bool CanShowCard(int i);
	}
}
