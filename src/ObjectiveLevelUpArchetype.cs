using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveLevelUpArchetype : ObjectiveBase
{
    //---------------------------------------------------------
    public ObjectiveLevelUpArchetype()
    {
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            string descriptionText = string.Empty;
            if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                if (this.quantity > 1)
                {
                    descriptionText = string.Format("Level up {0} {1} times".Localise("QS_LEVEL_UP_SPECIFIC_ARCHETYPE_TIMES"), GetComponent<Quest>().archetype.archetypeName.Localise(), this.quantity);
                }
                else
                {
                    descriptionText = string.Format("Level up {0}".Localise("QS_LEVEL_UP_SPECIFIC_ARCHETYPE"), GetComponent<Quest>().archetype.archetypeName.Localise());
                }
            }
            else
            {
                if (this.quantity > 1)
                {
                    descriptionText = string.Format("Level up a Hero {0} times".Localise("QS_LEVEL_UP_ARCHETYPE_TIMES"), this.quantity);
                }
                else
                {
                    descriptionText = string.Format("Level up a Hero".Localise("QS_LEVEL_UP_ARCHETYPE"), this.quantity);
                }
            }

            //What about the specific requirements
            if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
            {
                descriptionText += LINE_BREAK + Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass);
            }
            else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
            {
                descriptionText += LINE_BREAK + Card.GetElementString(GetComponent<Quest>().archetypeElement);
            }

            return descriptionText;
        }
    }

    //---------------------------------------------------------
    public int OnArchetypeLevelUp(Archetype archetype)
    {
        int overflow = this.AddProgress(1);
        
        return overflow;
    }

    //---------------------------------------------------------
    public override void Go()
    {
#if RIPTIDE
        if(!Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenDungeon"))
#endif
        {
            GoToRelevantDungeonUI.Open(() => { this.SetUpTeam(); });
        }
#if RIPTIDE
        else
        {
            QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        }
#endif
    }
}
