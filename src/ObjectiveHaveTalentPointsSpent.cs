/*
 * Objective to spend talent points on a hero that fits the quest's party requirement. A refresh
 * takes the skill level of the first qualifying hero at the player's level cap and brings progress
 * to it, while each ability upgrade adds one whichever hero it concerns. Description adds a line
 * for a class, element or specific hero requirement.
 */
using Newtonsoft.Json;
using UnityEngine;

public class ObjectiveHaveTalentPointsSpent : ObjectiveBase
{
    public override string Description
    {
        get
        {
            string text = string.Format(StringExtension.Localise("OBJECTIVE_HAVE_TALENT_POINTS_SPENT"), quantity);

            if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
            {
                text += LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_HERO_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
            }
            else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
            {
                text += LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_HERO_REQUIREMENT_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
            }
            else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                text += LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_HERO_REQUIREMENT_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
            }

            return text;
        }
    }

    public int OnRefreshAbilities()
    {
        Quest quest = GetComponent<Quest>();

        if (quest)
        {
            foreach (var x in Session.Instance.Player.Archetypes)
            {
                // Only the first matching hero at the cap is used; heroes below the cap are
                // skipped, and with none found the result is 0.
                if (quest.IsHeroCorrect(x) && x.Level == Session.Instance.Player.ArchetypeLevelCap)
                {
                    return AddProgress(x.SkillLevel - Progress);
                }
            }
        }

        return 0;
    }

    public int OnUpgradeAbility(Archetype archetype, ArchetypeAbility unlocked_ability)
    {
        return AddProgress(1);
    }

    public override void Go()
    {
        HeroManagementUI.Instance.Open(GetComponent<Quest>().archetype);
    }
}
