using AdvancedInspector;
using Newtonsoft.Json;
using System;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveUpgradeCards : ObjectiveCards
{
    //---------------------------------------------------------
    public ObjectiveUpgradeCards()
    {
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            string descriptionText = string.Empty;
            if (this.quantity > 1)
            {
                descriptionText = string.Format("Level Up ACTION cards {0} times".Localise("QS_UPGRADE_CARDS_TIMES"), this.quantity);
            }
            else
            {
                descriptionText = "Level Up an ACTION card".Localise("QS_UPGRADE_CARD");
            }

            return !string.IsNullOrEmpty(this.GetRequirementString()) ? descriptionText + this.GetRequirementString() : descriptionText;
        }
    }

    //---------------------------------------------------------
    public int OnUpgradeCard(Card card, int levels)
    {
        int currentProgress = this.Progress;
        if (this.Match(card))
        {
            //this is the card we have to level
            currentProgress += levels;
        }

        int overflow = this.AddProgress(currentProgress - this.Progress);
        return overflow;
    }

    //---------------------------------------------------------
    public override void Go()
    {
#if RIPTIDE
        if(!Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenCardManagement"))
#endif
        {
            
            if(this.GetRequiredPartyArchetype() == null)
            {
                HeroManagementUI.Instance.Open(HeroManagementUI.EMode.CardManagement);
            }
            else
            {
                HeroManagementUI.Instance.Open(HeroManagementUI.EMode.CardManagement, this.GetRequiredPartyArchetype());
            }
        }
#if RIPTIDE
        else
        {
            QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        }
#endif
    }
}
