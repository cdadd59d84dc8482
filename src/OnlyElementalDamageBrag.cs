/*
 * Brag that fails when a non-ability card of the default card type with the Neutral element is
 * played. Once failed, it stays failed until OnBattleEnd clears the flag.
 */
using Newtonsoft.Json;

public class OnlyElementalDamageBrag : BragBase
{
    public override string TextTag
    {
        get
        {
            return "BRAG_ELEMENTAL_DAMAGE";
        }
    }

    public override string Description
    {
        get
        {
            return "BRAG_OBJECTIVE_ELEMENTAL_DAMAGE".Localise();
        }
    }

    public override void OnCardUsed(Card card)
    {
        if (!Failed && !card.AbilityCard)
        {
            // The check applies only to cards whose type is the default ECardType value.
            if (card.CardType == default(Card.ECardType))
            {
                if (card.CardElement == Card.ECardElement.Neutral)
                {
                    Failed = true;
                }
            }
        }
    }
}
