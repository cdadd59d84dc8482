using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Onboarding;

public class TalentTreeNodeUI : MonoBehaviour
{
    public Image progressBar;
    public TextMeshProUGUI progressText;
    public GameObject particlePos;
	public GameObject unlockEffect;
	public GameObject maxedEffect;
	public GameObject levelUpEffect;
    public UIDesaturate borderDesaturate;
    public UIDesaturate iconDesaturate;
    public ArchetypeAbility ability;
    public Image bg;
    public Image icon;

    // precise levelling
    public bool showUpgrades;
    private bool locked;
    private float visualLevel;  //the precise level that this node is at visually

	public void Initialise(TalentTreeUI tree, Archetype a, ArchetypeAbility ability, bool no_upgrade)
    {
        this.ability = ability;
        Refresh();

        // set the icon and background colours based on element, and set the icon sprite
        Card.ECardElement e = a.elements[0];
        // Tints come from the first element of the archetype only, indexed by the element's enum
        // value.
        this.icon.color = SingletonConfig<CardManager>.Instance.ElementSprites[(int)e].talentIconTint;
        icon.sprite = ability.icon;
        this.bg.color = SingletonConfig<CardManager>.Instance.ElementSprites[(int)e].talentBGTint;

        this.iconDesaturate.SetDefaultColor (icon, icon.color);
        this.iconDesaturate.SetDefaultColor (bg, bg.color);

        // only allow the node to be clickable and show the more detailed ui
        Button thisButton = this.GetComponent<Button>();
        if(thisButton)
        {
			var onboarding = SingletonConfig<OnboardingManager>.Instance.GetStep<BHH_UpgradeTalent>();
			// During the talent upgrade onboarding step only the talent it targets gets a click
			// handler; with no step active every node is clickable.
			if (onboarding == null || (onboarding.talentToUpgrade != null && onboarding.talentToUpgrade.Id == ability.Id))
			{
	            thisButton.onClick.AddListener(() => {
	                tree.OpenUpgradeUI(a, ability, no_upgrade);
	            });
			}
        }
    }

    void Refresh ()
    {
        // visual field to create precise levelling update visual
        visualLevel = ability.Level;

        // increment the progress bar
        progressText.text = string.Format("{0}/{1}",ability.Level + 1,ability.LevelCap);
        progressBar.fillAmount = (float)(ability.Level + 1) / (float)ability.LevelCap;

        // colour the border based on if the ability is fully upgraded
        float desaturation = (ability.Maxed) ? 0f : 1f;
        this.borderDesaturate.SetDesaturation(desaturation);


        // colour as 'locked' if hero level is too low or if ability has prerequisites which are not met
        // NOTE: This check only works if the ability belongs to the player's current archetype
        locked = false;
        // The tier's index into the requirements table is the unlock tier's enum value.
        if (ability.Archetype.SkillLevel < SingletonConfig<Globals>.Instance.abilityTierSkillPointRequirements[(int)ability.unlockTier])
        {
            locked = true;
        }
        // Any prerequisite not fully upgraded locks the node.
        for(int i = 0; i < ability.prerequisiteAbilities.Count; i++)
        {
            if (!ability.Archetype.HasFullyUpgradedAbility(ability.prerequisiteAbilities[i].Id))
            {
                locked = true;
            }
        }

        // also lock the node if there is a onboarding step which requires the user to unlock a specific talent
        var onboarding = SingletonConfig<OnboardingManager>.Instance.GetStep<BHH_UpgradeTalent>();
        if(onboarding && onboarding.talentToUpgrade != null && onboarding.talentToUpgrade.Id != ability.Id)
        {
            locked = true;
        }

        float desat = (locked) ? 1f : 0f;
        this.iconDesaturate.SetDesaturation(desat);

        // hide  the nested progression if the node is locked
        progressBar.transform.parent.gameObject.SetActive(!locked);
    }

    public void OnUpgrade()
    {
        Refresh();

        // upgrade effect
        GameObject effect = (ability.Level + 1 == ability.LevelCap) ? maxedEffect : levelUpEffect;
        GameObject o = GameObject.Instantiate(effect) as GameObject;
        ParticleSystem ps  = o.GetComponent<ParticleSystem>() as ParticleSystem;
        ps.Play();
        o.transform.SetParent(particlePos.transform, false);
    }

    void Update()
    {
        if (showUpgrades) // only do special visuals for node selected for upgrade
        {
            // if we were locked previously, check if we should be unlocked now (i.e. have upgrades just become available)
            bool prevLocked = locked;
            // Lock state is only recomputed while locked, so a node never becomes locked again
            // here.
            if (locked)
            {
                locked = false;
                if (ability.Archetype.SkillLevel < SingletonConfig<Globals>.Instance.abilityTierSkillPointRequirements[(int)ability.unlockTier])
                {
                    locked = true;
                }
                if(!locked)
                {
                    for(int i = 0; i < ability.prerequisiteAbilities.Count; i++)
                    {
                        if (!ability.Archetype.HasFullyUpgradedAbility(ability.prerequisiteAbilities[i].Id))
                        {
                            locked = true;
                        }
                    }
                }
                if (!locked)
                {
                    var onboarding = SingletonConfig<OnboardingManager>.Instance.GetStep<BHH_UpgradeTalent>();
                    if (onboarding && onboarding.talentToUpgrade != null && onboarding.talentToUpgrade.Id != ability.Id)
                    {
                        locked = true;
                    }
                }

                float desat = (locked) ? 1f : 0f;
                this.iconDesaturate.SetDesaturation(desat);
            }

            // we should be unlocked now but weren't before (i.e. we were just upgraded by the client)
            if(prevLocked && !locked)
            {
                GameObject o = GameObject.Instantiate(unlockEffect) as GameObject;
                ParticleSystem ps  = o.GetComponent<ParticleSystem>() as ParticleSystem;
                ps.Play();
                o.transform.SetParent(particlePos.transform, false);
            }

            // conditions to update animation
			int prev = (int)Mathf.Floor(visualLevel);
            if (visualLevel != ability.Level)
            {
                // Eases toward the real level each frame, snapping once within 0.1 so it does not
                // approach forever; for example from 2 to 3 at 60 fps it moves about 0.13 per
                // frame at first.
                visualLevel = Mathf.Lerp(visualLevel, ability.Level, Time.deltaTime * 8);
                if (Mathf.Abs(visualLevel - ability.Level) < 0.1f)
                {
                    visualLevel = ability.Level;
                }

				// if the text's number value changes, update it
				int current = (int)Mathf.Floor(visualLevel);
				// The text only updates when the whole level changes, so "3/5" turns into "4/5"
				// once visualLevel crosses 3.
				if((int)visualLevel != prev)
				{
					progressText.text = string.Format("{0}/{1}", current + 1, ability.LevelCap);
				}

                progressBar.fillAmount = (visualLevel + 1.0f) / ability.LevelCap;
            }

            // colour the border when fully upgraded
            float desaturation = ((int)Mathf.Floor(visualLevel) + 1 >= ability.LevelCap) ? 0f : 1f;
            this.borderDesaturate.SetDesaturation(desaturation);

            // hide  the nested progression if the node is locked
            progressBar.transform.parent.gameObject.SetActive(!locked);
        }
    }
}
