/// <summary>
/// What can be fed to a card to give it experience: a feeder card (booster) or a spare card.
/// </summary>
public interface ICardFeeder
{
	int GetExperienceFeedValue(Card card);
	int GetFeedingCost();
}
