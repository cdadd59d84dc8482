namespace Onboarding
{
	/// <summary>
	/// An onboarding step that alters each card the player draws.
	/// </summary>
	public interface IOverrideCard
	{
		void OverrideCard(Card card);
	}
}
