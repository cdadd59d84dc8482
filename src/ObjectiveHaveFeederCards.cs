/// <summary>
/// Objective to own a number of feeder cards, optionally of one rarity only. Adding any feeder card
/// triggers a full recount rather than adding one, and the recount passes the difference between
/// the count and current Progress, so progress tracks what the player holds now. With
/// specificRarity off every feeder card counts. Description picks its text from the rarity filter
/// and whether quantity is above one.
/// </summary>
public class ObjectiveHaveFeederCards : ObjectiveFeederCards
{
    public override int OnAddFeederCard(FeederCard c)
    {
        return OnRefreshFeederCardCount();
    }

    public int OnRefreshFeederCardCount()
    {
        int count = specificRarity ? Session.Instance.Player.FeederCards.FindAll(x => x.rarity == rarity).Count : Session.Instance.Player.FeederCards.Count;
        return AddProgress((count) - Progress);
    }

    public override string Description
    {
        get
        {
            string text = string.Empty;

            if (specificRarity)
            {
                if (quantity > 1)
                {
                    text = string.Format(StringExtension.Localise("Have {0} {1} feeder cards", "QS_HAVE_FEEDER_CARDS_RARITY"), quantity, Card.GetRarityString(rarity));
                }
                else
                {
                    text = string.Format(StringExtension.Localise("Have a {0} feeder card", "QS_HAVE_FEEDER_CARD_RARITY"), quantity, Card.GetRarityString(rarity));
                }
            }
            else
            {
                if (quantity > 1)
                {
                    text = string.Format(StringExtension.Localise("Have {0} feeder cards", "QS_HAVE_FEEDER_CARDS"), quantity);
                }
                else
                {
                    text = StringExtension.Localise("Have a feeder card", "QS_HAVE_FEEDER_CARD");
                }
            }

            return text;
        }
    }
}
