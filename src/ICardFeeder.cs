// What can be fed to a card to give it experience: a feeder card (booster) or a spare card.
public interface ICardFeeder
{
	string FeederName { get; }
	Card.ECardElement FeederElement { get; }
	Card.ECardRarity FeederRarity { get; }
	int GetExperienceFeedValue(Card card);
	int GetFeedingCost();
}
