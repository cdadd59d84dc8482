using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveSellCard : ObjectiveCards
{
    //---------------------------------------------------------
    public ObjectiveSellCard()
    {
    }

    //---------------------------------------------------------
    public int OnSellCard(Card card)
    {
        if (this.Match(card))
        {
            int overflow = this.AddProgress(1);

            return overflow;
        }

        return 0;
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            string descriptionText = string.Empty;
            if (this.quantity > 1)
            {
                descriptionText = string.Format("Sell {0} ACTION cards".Localise("QS_SELL_ACTION_CARDS"), this.quantity);
            }
            else
            {
                descriptionText = "Sell an ACTION card".Localise("QS_SELL_ACTION_CARD");
            }

            return !string.IsNullOrEmpty(this.GetRequirementString()) ? descriptionText + this.GetRequirementString() : descriptionText;
        }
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
    }
}
