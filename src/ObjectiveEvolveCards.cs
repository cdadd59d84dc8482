/*
 * Tracks card evolutions: OnEvolveCard adds one progress for each evolved card that passes Match,
 * and Description lists the optional rarity and card-type filters. Go calls the front end's
 * OnLocationTapped(1).
 */
using System;


public class ObjectiveEvolveCards : ObjectiveCards
{
	public override string Description
	{
		get
		{
			string text = string.Empty;

			if (quantity > 1)
			{
				text = string.Format(StringExtension.Localise("Evolve {0} cards", "QS_EVOLVE_CARDS"), quantity);
			}
			else
			{
				text = StringExtension.Localise("Evolve a card", "QS_EVOLVE_CARD");
			}
			if (specificRarity)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_CARD_REQUIREMENT_RARITY"), Card.GetRarityString(rarity));
			}
			if (specificCardType)
			{
				text = text + ObjectiveBase.LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_CARD_REQUIREMENT_TYPE"), Card.GetCardTypeNameForMission(cardType));
			}
			return text;
		}
	}

	/// <summary>
	/// The card type and the rarity are checked here, as the description lists them.
	/// </summary>
	public override bool Match(Card card)
	{
		if (specificCardType && card.CardType != cardType)
		{
			return false;
		}
		if (specificRarity && card.CardRarity != rarity)
		{
			return false;
		}
		return true;
	}

	public int OnEvolveCard(Card card)
	{
		// This works out to AddProgress(1) for a matching card and AddProgress(0) otherwise; for
		// example, Progress 4 becomes 5, and 5 - 4 passes 1.
		int num = Progress;
		if (Match(card))
		{
			num++;
		}
		return AddProgress(num - Progress);
	}

	public override void Go()
	{
		Singleton<FrontEnd>.Instance.OnLocationTapped(1);
	}
}
