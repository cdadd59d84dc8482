namespace Onboarding
{
	// An onboarding step that alters each card the player draws.
	public interface IOverrideCard
	{
		void OverrideCard(Card card);
	}
}
