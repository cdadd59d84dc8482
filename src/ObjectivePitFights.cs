using AdvancedInspector;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectivePitFights : ObjectiveBase
{
    //---------------------------------------------------------
    public ObjectivePitFights()
    {
    }

    //---------------------------------------------------------
    public virtual int OnPitVictory()
    {
        int overflow = this.AddProgress(1);
        return overflow;
    }

    //---------------------------------------------------------
    public virtual int OnPitDefeat()
    {
        int overflow = this.AddProgress(1);
        return overflow;
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            if(this.quantity > 1)
            {
                return string.Format("Take part in {0} Arena fights".Localise("QS_ARENA_FIGHTS"), quantity);
            }
            else
            {
                return "Take part in an Arena fight".Localise("QS_ARENA_FIGHT");
            }
        }
    }

    //---------------------------------------------------------
    public override void Go()
    {
        if (DailyQuestsUI.Instance != null && DailyQuestsUI.Instance.IsActive())
        {
            DailyQuestsUI.Instance.Deactivate();
        }

        Quest quest = GetComponent<Quest>();
        //are there cooldowns for this quest?
        if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && Arena.Instance && Arena.Instance.GetArchetypeCooldown(quest.archetype) > 0)
        {
            MessageBoxManager.Instance.Enqueue(
                delegate { return TeamOrderWindow.GetArchetypeCooldownString(quest.archetype); },
                true,
                new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
                delegate { return Arena.Instance.GetArchetypeCooldown(quest.archetype) <= 0; }
            );
        }

        FrontEnd.Instance.OnLocationTapped(5);
    }
}
