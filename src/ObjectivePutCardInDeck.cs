using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectivePutCardInDeck : ObjectiveCards
{
    //---------------------------------------------------------
    public ObjectivePutCardInDeck()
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
                descriptionText = string.Format("Put {0} ACTION cards in one of your Heroes' DECK".Localise("QS_PUT_ACTION_CARDS_IN_DECK"), this.quantity);
            }
            else
            {
                descriptionText = "QS_PUT_ACTION_CARD_IN_DECK".Localise();
            }

            return !string.IsNullOrEmpty(this.GetRequirementString()) ? descriptionText + this.GetRequirementString() : descriptionText;
        }
    }

    //---------------------------------------------------------
    public int OnPutCardInDeck(Card card)
    {
        if (this.Match(card))
        {
            int overflow = this.AddProgress(1);

            return overflow;
        }

        return 0;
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
