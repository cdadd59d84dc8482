/*
 * Tracks an objective to have a number of heroes meeting the quest's party requirement, optionally
 * at a minimum level. Progress moves three ways: a hire counts directly only when no level is set,
 * a level-up counts a hero whose level equals the set level, and a refresh recounts the whole
 * party and brings progress to that count. Go picks the hero screen to open from whether the party
 * already meets the requirement.
 */
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public class ObjectiveHaveArchetype : ObjectiveArchetype
{
    /// <summary>
    /// Minimum hero level, with 0 meaning no level requirement. Descriptions show it one higher, so
    /// level 2 reads as Level 3 or above.
    /// </summary>
    [JsonProperty]
    public int level = 0;

    public override string Description
    {
        get
        {
            string text = string.Empty;
            if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                text = string.Format(StringExtension.Localise("Have {0} in your party", "QS_HAVE_SPECIFIC_HERO"), GetComponent<Quest>().archetype.archetypeName.Localise());
            }
            else if (quantity > 1)
            {
                text = string.Format(StringExtension.Localise("Have {0} Heroes in your party", "QS_HAVE_HEROES"), quantity);
            }
            else
            {
                text = StringExtension.Localise("Have a Hero in your party", "QS_HAVE_HERO");
            }

            if (level > 0)
            {
                text += LINE_BREAK + string.Format(StringExtension.Localise("-Level {0} or above", "QS_HERO_REQUIREMENT_LEVEL"), level + 1);
            }

            return text + GetRequirementString();
        }
    }

    public override int OnHireArchetype(Archetype a)
    {
        // With a minimum level set, hiring never counts; progress then comes only from level-ups
        // and refreshes.
        if (level > 0)
            return 0;

        return base.OnHireArchetype(a);
    }

    public int OnArchetypeLevelUp(Archetype archetype)
    {
        // Exact equality, so a hero whose Level is already past the set level adds nothing here.
        if (archetype.Level == level)
        {
            return AddProgress(1);
        }

        return 0;
    }

    public int OnRefreshArchetypes()
    {
        if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
        {
            var matches = Session.Instance.Player.Archetypes.FindAll(x => x.Id == GetComponent<Quest>().archetype.Id && x.Level >= level);
            // Passes the gap between the match count and current Progress, so fewer matches give a
            // negative amount: with 3 matches and Progress 5, AddProgress receives -2.
            return AddProgress(matches.Count - Progress);
        }

        if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
        {
            var matches = Session.Instance.Player.Archetypes.FindAll(x => x.archetypeClass == GetComponent<Quest>().archetypeClass && x.Level >= level);
            return AddProgress(matches.Count - Progress);
        }

        if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
        {
            var matches = Session.Instance.Player.Archetypes.FindAll(x => x.elements.Contains(GetComponent<Quest>().archetypeElement) && x.Level >= level);
            return AddProgress(matches.Count - Progress);
        }

        {
            // No requirement matched above, so every hero at or above the level counts.
            var matches = Session.Instance.Player.Archetypes.FindAll(x => x.Level >= level);
            return AddProgress(matches.Count - Progress);
        }
    }

    public override void Go()
    {
        // Unlike the refresh, these checks ignore level, and the specific-hero case needs only one
        // copy whatever quantity is.
        var hasRequired = false;
        if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
        {
            var found = Session.Instance.Player.Archetypes.Find(x => x.Id == GetComponent<Quest>().archetype.Id);
            if (found != null) hasRequired = true;
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
        {
            var matches = Session.Instance.Player.Archetypes.FindAll(x => x.archetypeClass == GetComponent<Quest>().archetypeClass);
            if (matches.Count >= quantity) hasRequired = true;
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
        {
            var matches = Session.Instance.Player.Archetypes.FindAll(x => x.elements.Contains(GetComponent<Quest>().archetypeElement));
            if (matches.Count >= quantity) hasRequired = true;
        }
        else
        {
            if (Session.Instance.Player.Archetypes.Count >= quantity) hasRequired = true;
        }

        // In campaign mode the hire screen is opened first, and the Open call below still follows.
        if (WorldMap.Instance.Campaign)
            HeroManagementUI.Instance.Open(HeroManagementUI.EMode.Hire);

        if (hasRequired)
        {
            if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                HeroManagementUI.Instance.Open(GetComponent<Quest>().archetype);
            }
            else
            {
                HeroManagementUI.Instance.Open();
            }
        }
        else
        {
            HeroManagementUI.Instance.Open(HeroManagementUI.EMode.Hire);
        }
    }
}
