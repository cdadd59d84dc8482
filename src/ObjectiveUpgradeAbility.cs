using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveUpgradeAbility : ObjectiveBase
{
    [JsonProperty]
    public bool superHeroTalent = false;
    [Inspect("NotSuperHeroTalent")]
    [Help(HelpType.Info, "Leave this to None if you want any upgrade to count")]
    [JsonProperty]
    [JsonConverter (typeof(ConfigResourceConverter))]
    public ArchetypeAbility ability;

    //---------------------------------------------------------
    public ObjectiveUpgradeAbility()
    {
    }

    //---------------------------------------------------------
    private bool NotSuperHeroTalent()
    {
        return !this.superHeroTalent;
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            string descriptionText = string.Empty;

            if(this.ability != null)
            {
                descriptionText = string.Format("Upgrade {0}".Localise("QS_UPGRADE_SPECIFIC_ABILITY"), ability.abilityName.Localise());
            }
            else if(this.superHeroTalent)
            {
                descriptionText = string.Format("QS_UPGRADE_SUPER_HERO_TALENT".Localise(), this.quantity);
            }
            else
            {
                descriptionText = string.Format("Upgrade a Hero Ability".Localise("QS_UPGRADE_ANY_ABILITY"), this.quantity);
            }

            //What about the specific requirements
            if (this.superHeroTalent || this.ability == null)
            {
                if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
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
            }

            if(this.quantity > 1)
            {
                descriptionText += LINE_BREAK + string.Format("-{0} times".Localise("QS_N_TIMES"), this.quantity);
            }

            return descriptionText;
        }
    }

    //---------------------------------------------------------
    public int OnRefreshAbilities()
    {
        Quest quest = GetComponent<Quest>();

        if (quest)
        {
            if (this.superHeroTalent)
            {
                //we don't have talents anymore
            }
            else if (this.ability != null)
            {
                foreach (Archetype a in Session.Instance.Player.Archetypes)
                {
                    if (quest.IsHeroCorrect(a) && a.Level == Session.Instance.Player.ArchetypeLevelCap) //only heroes at max level are eligible
                    {
                        foreach (ArchetypeAbility aa in a.Abilities)
                        {
                            if (a.Id == aa.Archetype.Id && aa.Id == this.ability.Id && aa.Level >= aa.LevelCap)
                            {
                                return AddProgress(1);
                            }
                        }
                    }
                }
            }
            else //this is the generic case of upgrading any ability in the party
            {
                bool eligible = false; //is there anyone upgradeable in the party?
                //are there heroes over their level cap?
                foreach (Archetype a in Session.Instance.Player.Archetypes)
                {
                    if (quest.IsHeroCorrect(a) && a.Level == Session.Instance.Player.ArchetypeLevelCap) //only heroes at max level are eligible
                    {
                        foreach (ArchetypeAbility aa in a.Abilities)
                        {
                            if (aa.Level < aa.LevelCap)
                            {
                                eligible = true;
                            }
                        }
                    }
                }

                //no upgradeable heroes, let's add progress
                if (!eligible && !quest.OnboardingQuest)
                {
                    return AddProgress(1);
                }
            }
        }

        return 0;
    }

    //---------------------------------------------------------
    public int OnUpgradeAbility(Archetype archetype, ArchetypeAbility unlocked_ability)
    {
        if (this.superHeroTalent)
        {
            if (unlocked_ability.unlockTier == ArchetypeAbility.EAbliityTier.TierSuper) //this is the talent we're after
            {
                int overflow = this.AddProgress(1);
                return overflow;
            }
        }
        else if (this.ability == null || unlocked_ability.Id == this.ability.Id)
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
