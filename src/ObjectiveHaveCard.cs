/*
 * Card objectives that count cards in the player's collection against a filter built from the
 * owning Quest's party requirement plus optional card type, rarity and, in ObjectiveHaveCards, a
 * minimum level. Match is the one filter: the requirement text lists the same conditions, and the
 * subclass adds its level check before deferring to the base. OnRefreshCardCount recounts the
 * whole collection each time, so progress follows the current collection rather than accumulating.
 */
using System.Linq;
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;

public abstract class ObjectiveCards : ObjectiveBase
{
    /// <summary>
    /// When false, Match ignores cardType and the inspector hides it through IsSpecificCardType;
    /// specificRarity works the same way for rarity.
    /// </summary>
    [JsonProperty]
    public bool specificCardType = false;
    [JsonProperty]
    public bool specificRarity = false;

    [Inspect("IsSpecificCardType")]
    [JsonProperty]
    public Card.ECardType cardType;

    [Inspect("IsSpecificRarity")]
    [JsonProperty]
    public Card.ECardRarity rarity;

    bool IsSpecificCardType() { return specificCardType; }
    bool IsSpecificRarity() { return specificRarity; }

    protected string GetRequirementString()
    {
        var text = string.Empty;
        var quest = GetComponent<Quest>();

        // A specific hero is shown as its class plus only its first element, so this needs an
        // archetype with at least one element, while Match accepts any of the hero's elements.
        if (quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
        {
            text = LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_CARD_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(quest.archetype.archetypeClass));
            text += LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_CARD_REQUIREMENT_ELEMENT"), Card.GetElementString(quest.archetype.elements[0]));
        }
        else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
        {
            text = LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_CARD_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(quest.archetypeClass));
        }
        else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeElement)
        {
            text = LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_CARD_REQUIREMENT_ELEMENT"), Card.GetElementString(quest.archetypeElement));
        }

        if (specificRarity)
        {
            text += LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_CARD_REQUIREMENT_RARITY"), Card.GetRarityString(rarity));
        }

        if (specificCardType)
        {
            text += LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_CARD_REQUIREMENT_TYPE"), Card.GetCardTypeNameForMission(cardType));
        }

        return text;
    }

    /// <summary>
    /// Returns false at the first failed check: party requirement, then card type, then rarity. For
    /// a SpecificArchetype quest a card must share the hero's class and have an element in the
    /// hero's list.
    /// </summary>
    public virtual bool Match(Card card)
    {
        var quest = GetComponent<Quest>();
        if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
        {
            if (card.archetypeClass != quest.archetypeClass)
                return false;
        }
        else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeElement)
        {
            if (card.CardElement != quest.archetypeElement)
                return false;
        }
        else if (quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype)
        {
            if (!quest.archetype.elements.Contains(card.CardElement))
                return false;

            if (card.archetypeClass != quest.archetype.archetypeClass)
                return false;
        }

        if (specificCardType)
        {
            if (card.CardType != cardType)
                return false;
        }

        if (specificRarity)
        {
            if (card.CardRarity != rarity)
                return false;
        }

        return true;
    }
}
public class ObjectiveHaveCards : ObjectiveCards
{
    /// <summary>
    /// Minimum card level, inclusive in Match; the description shows it as level + 1.
    /// </summary>
    [JsonProperty]
    public int level = 0;

    public override bool Match(Card card)
    {
        if (card.Level < level)
            return false;

        return base.Match(card);
    }

    public int OnRefreshCardCount()
    {
        int count = 0;

        foreach (Card card in Session.Instance.Player.Collection)
        {
            if (Match(card))
            {
                ++count;
            }
        }

        // Passes the difference to current Progress, so 4 matching cards with Progress 6 gives -2.
        return AddProgress(count - Progress);
    }

    public override string Description
    {
        get
        {
            string text = string.Empty;
            if (quantity > 1)
            {
                text = string.Format(StringExtension.Localise("Have {0} ACTION cards", "QS_HAVE_ACTION_CARDS"), quantity);
            }
            else
            {
                text = StringExtension.Localise("Have an ACTION card", "QS_HAVE_ACTION_CARD");
            }

            if (level > 0)
            {
                text += LINE_BREAK + string.Format(StringExtension.Localise("-Level {0} or above", "QS_CARD_REQUIREMENT_MINIMUM_LEVEL"), level + 1);
            }

            return GetRequirementString() == string.Empty ? text : text + GetRequirementString();
        }
    }

    public override void Go()
    {
        if (!Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenCardManagement"))
        {
            // Without a required party hero, card management opens with no hero chosen; otherwise
            // it opens on that hero.
            if (GetRequiredPartyArchetype() == null) { HeroManagementUI.Instance.Open(HeroManagementUI.EMode.CardManagement); }
            else
            {
                Debug.Log(GetRequiredPartyArchetype());
                HeroManagementUI.Instance.Open(HeroManagementUI.EMode.CardManagement, GetRequiredPartyArchetype());
            }
        }
    }
}
