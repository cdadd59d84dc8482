using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectivePitVictories : ObjectivePitFights
{
    //---------------------------------------------------------
    public ObjectivePitVictories()
    {
    }

    //---------------------------------------------------------
    public override int OnPitVictory()
    {
        bool completed = false;

        if(withBrag && brag != null)
        {
            completed = brag.Completed;
        }
        else
        {
            completed = true;
        }

        if(completed)
        {
            return base.OnPitVictory();
        }

        return 0;
    }

    //---------------------------------------------------------
    public override int OnPitDefeat()
    {
        //nothing should happen if the player lost a PiT battle
        return 0;
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            if (this.IsDailyQuest())
            {
                return GetDailyQuestDescription();
            }
            else
            {
                return GetRegularQuestDescription();
            }
        }
    }

    //---------------------------------------------------------
    public string GetRegularQuestDescription()
    {
        if (this.quantity > 1)
        {
            return string.Format("Win {0} Arena fights".Localise("QS_ARENA_WINS"), quantity);
        }
        else
        {
            return "Win an Arena fight".Localise("QS_ARENA_WIN");
        }
    }

    //---------------------------------------------------------
    public string GetDailyQuestDescription()
    {
        string descriptionText = string.Empty;
        string baseKey = string.Empty;

        Quest quest = GetComponent<Quest>();

        //get quest string
        baseKey = "DM_WIN_ARENA_BATTLES";

        if (this.withBrag && this.brag != null)
        {
            if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
            {
                baseKey += "_HERO_SPECIFIC_" + this.brag.TextTag;
                descriptionText = string.Format((baseKey).Localise(), quantity, quest.archetype.archetypeName.Localise());
            }
            else
            {
                baseKey += "_" + this.brag.TextTag;
                if (this.brag is SpecificElementalDamageBrag)
                {
                    descriptionText = string.Format((baseKey).Localise(), quantity, ((SpecificElementalDamageBrag)this.brag).GetLocalisedElement());
                }
                else
                {
                    descriptionText = string.Format((baseKey).Localise(), quantity);
                }
            }
        }
        else if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
        {
            baseKey += "_HERO_SPECIFIC";
            descriptionText = string.Format((baseKey).Localise(), quantity, quest.archetype.archetypeName.Localise());
        }
        else if (quest && quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
        {
            baseKey += "_BRAG_CLASS_HEROES";
            descriptionText = string.Format((baseKey).Localise(), quantity, quest.archetypeClass.ToString().Localise());
        }
        else
        {
            descriptionText = string.Format((baseKey).Localise(), quantity);
        }

        return descriptionText;
    }
}
