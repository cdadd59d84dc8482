using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveUnlockAbility : ObjectiveBase
{
    [Help(HelpType.Info, "Leave this to None if you want any unlock to count")]
    [JsonProperty]
    [JsonConverter (typeof(ConfigResourceConverter))]
    public ArchetypeAbility ability;

    //---------------------------------------------------------
    public ObjectiveUnlockAbility()
    {
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            string descriptionText = string.Empty;

            if (this.ability != null)
            {
                descriptionText = string.Format("Unlock {0}".Localise("QS_UNLOCK_ABILITY"), ability.abilityName.Localise());
            }
            else
            {
                descriptionText = string.Format("Unlock {0} abilities".Localise("QS_UNLOCK_ABILITIES"), this.quantity);
            }

            //What about the specific requirements
            if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
            {
                descriptionText += LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
            }
            else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
            {
                descriptionText += LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
            }
            else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
            {
                descriptionText += LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
            }

            return descriptionText;
        }
    }

    //---------------------------------------------------------
    public int OnRefreshAbilities()
    {
        Quest quest = GetComponent<Quest>();

        if (this.ability != null && quest)
        {
            foreach (Archetype a in Session.Instance.Player.Archetypes)
            {
                if (quest.IsHeroCorrect(a))
                {
                    foreach (ArchetypeAbility aa in a.Abilities)
                    {
                        if (this.ability.Id == aa.Id && aa.Level >= 0) //at least level 0 means it is unlocked
                        {
                            return AddProgress(1);
                        }
                    }
                }
            }
        }

        return 0;
    }

    //---------------------------------------------------------
    public int OnUnlockAbility(Archetype archetype, ArchetypeAbility unlocked_ability)
    {
        if (this.ability == null || unlocked_ability.Id == this.ability.Id)
        {
            //this is the ability we have to unlock
#if RIPTIDE
            Onboarding.OnboardingManager.Instance.SendEvent("UnlockAbility");
#endif
            int overflow = this.AddProgress(1);
            return overflow;
        }

        return 0;
    }

    //---------------------------------------------------------
    public override void Go()
    {
#if RIPTIDE
        if(!Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenPartyScreen"))
#endif
        {
            HeroManagementUI.Instance.Open(GetComponent<Quest>().archetype);
        }
#if RIPTIDE
        else
        {
            QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        }
#endif
    }
}
