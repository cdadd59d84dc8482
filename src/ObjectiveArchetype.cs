/*
 * Shared logic for hero-related quest objectives: counting a hired hero against the owning Quest's
 * party requirement, and building the extra requirement lines shown under an objective's
 * description. Each check reads the Quest component on the same object, so these objectives need
 * that component beside them. ObjectiveHireArchetype uses both to describe a hire goal and to open
 * the tavern hire screen, unless onboarding handles that step first.
 */
using Newtonsoft.Json;
using UnityEngine;

public abstract class ObjectiveArchetype : ObjectiveBase
{
    /// <summary>
    /// Counts one hire when the hero satisfies the party requirement: same Id for
    /// SpecificArchetype, same class for ArchetypeClass, the quest element among its combatant
    /// prefab's elements for ArchetypeElement, or any hero for None. A non-matching hire returns 0
    /// and leaves progress alone; otherwise the result is whatever AddProgress returns.
    /// </summary>
    public virtual int OnHireArchetype(Archetype a)
    {
        if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype && GetComponent<Quest>().archetype.Id == a.Id)
        {
            return AddProgress(1);
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass && GetComponent<Quest>().archetypeClass == a.archetypeClass)
        {
            return AddProgress(1);
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement && a.combatantPrefab.Elements.Contains(GetComponent<Quest>().archetypeElement))
        {
            return AddProgress(1);
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.None)
        {
            return AddProgress(1);
        }

        return 0;
    }

    /// <summary>
    /// Only class and element requirements add a line; SpecificArchetype names its hero in the main
    /// description text instead.
    /// </summary>
    public string GetRequirementString()
    {
        string text = string.Empty;

        if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
        {
            text += LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_HERO_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
        {
            text += LINE_BREAK + string.Format(StringExtension.Localise("-{0}", "QS_HERO_REQUIREMENT_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
        }

        return text;
    }
}
public class ObjectiveHireArchetype : ObjectiveArchetype
{
    public override string Description
    {
        get
        {
            string text = string.Empty;
            // A specific hero takes precedence over quantity, so a quest for one named hero reads
            // the same whatever quantity is.
            if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                text = string.Format(StringExtension.Localise("Hire {0} from the Tavern", "QS_HIRE_SPECIFIC_HERO"), GetComponent<Quest>().archetype.archetypeName.Localise());
            }
            else if (quantity > 1)
            {
                text = string.Format(StringExtension.Localise("Hire {0} new Heroes from the Tavern", "QS_HIRE_HEROES"), quantity);
            }
            else
            {
                text = StringExtension.Localise("Hire a Hero from the Tavern", "QS_HIRE_HERO");
            }

            return text + GetRequirementString();
        }
    }

    public override void Go()
    {
        // A true result from SendEvent means onboarding has taken the tavern step, so the quest
        // screen is closed instead of opening the hire screen.
        if (!Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenTavernScreen"))
        {
            HeroManagementUI.Instance.Open(HeroManagementUI.EMode.Hire, GetComponent<Quest>().archetype);
        }
        else
        {
            QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        }
    }
}
