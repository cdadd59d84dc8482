using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveShield : ObjectiveBase
{
    //---------------------------------------------------------
    public ObjectiveShield()
    {
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            string descriptionText = string.Format(("MISSION_SHIELD").Localise(), quantity);

            if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                descriptionText += LINE_BREAK + string.Format("-Using {0}".Localise("QS_PARTY_REQUIREMENT_USING_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
            }
            else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
            {
                descriptionText += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
            }
            else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
            {
                descriptionText += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
            }

            return descriptionText;
        }
    }

    //---------------------------------------------------------
    public int OnShield(Combatant shielder, int amount, Combatant c)
    {
        int overflow = this.AddProgress(amount);

        return overflow;
    }

    //---------------------------------------------------------
    public override void Go()
    {
        GoToRelevantDungeonUI.Open(() => { this.SetUpTeam(); });
    }
}
