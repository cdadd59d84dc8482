using AdvancedInspector;
using Newtonsoft.Json;
using System;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveTrainArchetype : ObjectiveBase
{
    //---------------------------------------------------------
    public ObjectiveTrainArchetype()
    {
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            string descriptionText = string.Empty;
            
            if(this.quantity > 1)
            {
                if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
                {
                    descriptionText = string.Format("Train {0} {1} times".Localise("QS_TRAIN_SPECIFIC_HERO_TIMES"), GetComponent<Quest>().archetype.archetypeName.Localise(), quantity);
                }
                else
                {
                    descriptionText = string.Format("Train a hero {0} times".Localise("QS_TRAIN_HERO_TIMES"), quantity);
                }
            }
            else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                descriptionText = string.Format("Train {0}".Localise("QS_TRAIN_SPECIFIC_HERO"), GetComponent<Quest>().archetype.archetypeName.Localise());
            }
            else
            {
                descriptionText = "Train a hero".Localise("QS_TRAIN_HERO");
            }

            //What about the specific requirements
            if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
            {
                descriptionText += LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
            }
            else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
            {
                descriptionText += LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
            }

            return descriptionText;
        }
    }

    //---------------------------------------------------------
    public int OnTrainArchetype(Archetype a)
    {
        if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype && GetComponent<Quest>().archetype.Id == a.Id)
        {
            int overflow = this.AddProgress(1);
            return overflow;
        }
        else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass && GetComponent<Quest>().archetypeClass == a.archetypeClass)
        {
            int overflow = this.AddProgress(1);
            return overflow;
        }
        else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement && a.combatantPrefab.Elements.Contains(GetComponent<Quest>().archetypeElement))
        {
            int overflow = this.AddProgress(1);
            return overflow;
        }
        else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.None)
        {
            int overflow = this.AddProgress(1);
            return overflow;
        }

        return 0;
    }

    //---------------------------------------------------------
    public override void Go()
    {
        HeroManagementUI.Instance.Open(GetComponent<Quest>().archetype);
    }
}
