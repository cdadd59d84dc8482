/*
 * Objective to heal a total amount: each heal adds the amount healed, so heals of 30 and 45 reach
 * 75. The description states the party requirement, and Go opens dungeon selection with team
 * setup.
 */
using Newtonsoft.Json;
using UnityEngine;

public class ObjectiveHeal : ObjectiveBase
{
    public override string Description
    {
        get
        {
            string text = string.Format(StringExtension.Localise("MISSION_HEAL"), quantity);

            if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                text += LINE_BREAK + string.Format(StringExtension.Localise("-Using {0}", "QS_PARTY_REQUIREMENT_USING_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
            }
            else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
            {
                text += LINE_BREAK + string.Format(StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
            }
            else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
            {
                text += LINE_BREAK + string.Format(StringExtension.Localise("-Using a {0} Hero", "QS_PARTY_REQUIREMENT_USING_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
            }

            return text;
        }
    }

    /// <summary>
    /// Progress grows by the healed amount on every call, whichever combatant heals or is healed.
    /// </summary>
    public int OnHeal(Combatant healer, int amount, Combatant c)
    {
        return AddProgress(amount);
    }

    public override void Go()
    {
        GoToRelevantDungeonUI.Open(() => { SetUpTeam(); });
    }
}
