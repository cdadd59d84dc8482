/*
 * Brag about dealing damage of one element. In strict mode, when AllowNonElementalDamage is false,
 * it fails at battle start if no team member has the element, and whenever a non-ability attack
 * card of another element is played. In either mode it fails at resolution unless an attack of the
 * chosen element was played.
 */
using System.Linq;
using Newtonsoft.Json;

public class SpecificElementalDamageBrag : BragBase
{
    public Card.ECardElement Element;

    public bool AllowNonElementalDamage;

    /// <summary>
    /// Set in OnCardUsed by any attack card, ability cards included, and read in OnBattleResolved.
    /// </summary>
    private bool ElementalDamageDealt;
    private bool MatchingElementalDamageDealt;

    public override string TextTag
    {
        get
        {
            if (!AllowNonElementalDamage)
            {
                return "BRAG_ELEMENTAL_DAMAGE_SPECIFIED";
            }
            else
            {
                return "BRAG_KILL_WITH_ELEMENT";
            }
        }
    }

    public override string Description
    {
        get
        {
            var localisedElement = GetLocalisedElement();

            if (!AllowNonElementalDamage)
            {
                return string.Format("BRAG_OBJECTIVE_ELEMENTAL_DAMAGE_SPECIFIED".Localise(), localisedElement);
            }
            else
            {
                return string.Format("BRAG_OBJECTIVE_KILL_WITH_ELEMENT".Localise(), localisedElement);
            }
        }
    }

    public override string BattleLogText
    {
        get
        {
            // {0} and {1} stay as literal text and the localised element fills {2}.
            return string.Format(TextTag.Localise(), "{0}", "{1}", GetLocalisedElement());
        }
    }

    public string GetLocalisedElement()
    {
        var elementString = Element.ToString().ToUpperInvariant();

        return string.Format("ELEMENT_{0}", elementString).Localise();
    }

    public override void OnBattleBegin()
    {
        if (!AllowNonElementalDamage)
        {
            if (Singleton<DungeonFlow>.Instance != null && Singleton<DungeonFlow>.Instance.PlayerTeam != null
                && Singleton<DungeonFlow>.Instance.PlayerTeam.Members != null)
            {
                // Checks the whole element list of every member's archetype, not only its first
                // element.
                bool foundElement = Singleton<DungeonFlow>.Instance.PlayerTeam.Members.Any(x => x.Archetype.elements.Contains(Element));

                if (!foundElement)
                {
                    Failed = true;
                }
            }
        }
    }

    public override void OnCardUsed(Card card)
    {
        // This tracking runs for ability cards too and regardless of mode; the strict check below
        // excludes ability cards.
        if (card.IsAttack())
        {
            if (card.CardElement != Card.ECardElement.Neutral)
            {
                ElementalDamageDealt = true;

                if (card.CardElement == Element)
                {
                    MatchingElementalDamageDealt = true;
                }
            }
        }

        if (!Failed && !card.AbilityCard && !AllowNonElementalDamage && card.IsAttack())
        {
            if (card.CardElement != Element)
            {
                Failed = true;
            }
        }
    }

    public override void OnBattleResolved()
    {
        if (!Failed)
        {
            if (!ElementalDamageDealt)
            {
                Failed = true;
            }

            // The matching flag can only be set together with ElementalDamageDealt, so these two
            // checks together fail the brag when no attack of the chosen element was played. Only
            // Neutral attacks fail the first check; attacks of other elements fail the second.
            if (ElementalDamageDealt && !MatchingElementalDamageDealt)
            {
                Failed = true;
            }
        }
    }
}
