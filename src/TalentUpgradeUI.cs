/*
 * Fills and runs the upgrade panel for a single ability: its name, description, per-level effect
 * text, material and gold costs, and either an upgrade button, a locked button with requirements,
 * or a footer. Initialise stores the ability and copies the archetype's Trait limit-break card
 * into the panel. It then calls Refresh, which computes an EState, and rewires the button. An
 * ActivationController shows or hides the button, lock, requirements and footer from that state
 * every frame. Pressing upgrade checks points and materials, then asks for the upgrade and reports
 * back to the talent tree.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TalentUpgradeUI : MonoBehaviour
{
    /// <summary>
    /// Refresh sets exactly one state; CanUpgrade alone shows the upgrade button.
    /// </summary>
    private enum EState
    {
        CanUpgrade,
        Maxed,
        Prerequisites,
        NoPoints,
    }

    /// <summary>
    /// Null after the parameterless Initialise; the talent tree reads it in CompleteUpgrade, and
    /// IsActive tests it.
    /// </summary>
    public ArchetypeAbility ability { get; private set; }
    private Archetype archetype;
    /// <summary>
    /// Copy of the limit-break card placed under this panel; replaced on each Initialise and
    /// destroyed when the panel is disabled.
    /// </summary>
    private Card  superPowerCard;

    public TextMeshProUGUI title;
    public TextMeshProUGUI description;

    public TextMeshProUGUI infoOtherAbility;
    public TextMeshProUGUI infoCondition;
    public TextMeshProUGUI infoContent;

    public TalentTreeNodeUI nodeUI;

    public Image materialImage;

    public Color maxedColor;
    public Color noPointsColor;

    public Color cantAffordColor;
    public Color canAffordColor;

    public TextMeshProUGUI footer;
    public TextMeshProUGUI requirements;

    public Button upgradeButton;
    public GameObject lockedButton;

    public TextMeshProUGUI goldCost;
    public TextMeshProUGUI materialCost;

    public CanvasGroup  fader;


    /// <summary>
    /// Found on materialImage or added to it in Refresh; the panel stays transparent until it
    /// reports ready.
    /// </summary>
    private SpriteStreamer materialStreamer;

    public bool IsActive()
    {
        return ability != null;
    }


    private ActivationController activation;
    EState state;

    void Awake() {
        CreateActivation();
    }

    /// <summary>
    /// Builds the rules only once; Refresh also calls this, so the panel works even if Initialise
    /// runs before Awake.
    /// </summary>
    void CreateActivation() {
        if (activation == null) {
            activation = new ActivationController();
            activation.Add(upgradeButton.gameObject, () => state == EState.CanUpgrade);
            activation.Add(lockedButton, () => state == EState.Prerequisites);
            activation.Add(requirements.gameObject, () => state == EState.Prerequisites);
            activation.Add(footer.gameObject, () => state == EState.Maxed || state == EState.NoPoints);
        }
    }

    /// <summary>
    /// Clears the ability so IsActive reports false; the talent tree calls this on each rebuild.
    /// </summary>
    public void Initialise() {
        ability = null;
    }


    public void Initialise(Archetype a, ArchetypeAbility ability, bool no_upgrade)
    {
        this.ability = ability;
        archetype = a;

        Card.ECardElement element = a.elements[0];
        // The panel's own node preview is set up like a tree node, with HeroManagementUI's talent
        // tree as its owner.
        nodeUI.Initialise(HeroManagementUI.Instance.talentTree, a, ability, no_upgrade);

        ArchetypeAbility abilityDefault = null;
        // The first Trait ability supplies the limit-break card; if there is none, or it has no
        // card, the previous copy stays.
        for (int i = 0; i < archetype.Abilities.Count; ++i)
        {
            if (archetype.Abilities[i].abilityType == ArchetypeAbility.AbilityType.Trait)
            {
                abilityDefault = archetype.Abilities[i];
                break;
            }
        }

        if (abilityDefault)
        {
            var lb = abilityDefault.performerPrefab as ArchetypeAbilityLimitBreak;
            if (lb != null && lb.Card != null)
            {
                // The old copy is destroyed before the new one is created, so at most one copy is
                // kept.
                if (superPowerCard) { Destroy(superPowerCard.gameObject); }
                GameObject newGo = GameObject.Instantiate(lb.Card.gameObject);
                newGo.transform.SetParent(transform, false);
                superPowerCard = newGo.GetComponent<Card>();
            }
        }

        Refresh();

        // Clearing listeners first keeps repeated Initialise calls from stacking OnUpgrade
        // handlers.
        upgradeButton.onClick.RemoveAllListeners();
        upgradeButton.onClick.AddListener(OnUpgrade);
    }

    void OnDisable() {
        if (superPowerCard) {
            Destroy(superPowerCard.gameObject);
        }
    }

    void Refresh()
    {
        title.text = string.Format("{0}", ability.abilityName.Localise());

        description.text = ability.abilityDescription;

        // The next level is clamped to LevelCap - 1; Level 2 with cap 5 describes levels 2 and 3,
        // while Level 4 with cap 5 describes 4 and 4.
        int level = Mathf.Min(ability.Level + 1, ability.LevelCap - 1); 

        // gets the level description for the current and next level
        List<string> units = new List<string>();
        string otherAbilitiesInfo = string.Empty;
        List<string> conditions = new List<string>();
        ability.GetPerformerDescription(ref units, ref otherAbilitiesInfo, ref conditions, archetype, ability.Level, level);
        string unitInfo = string.Empty;
        // Lines are joined with newlines and no trailing one; an empty list gives an empty string.
        foreach (string s in units)
        {
            if (unitInfo != string.Empty) unitInfo += "\n";
            unitInfo += s;
        }
        string conditionsInfo = string.Empty;
        foreach (string s in conditions)
        {
            if (conditionsInfo != string.Empty) conditionsInfo += "\n";
            conditionsInfo += s;
        }

        infoContent.text = unitInfo;


        // The other-abilities banner shows only when that text is non-empty, tinted with the
        // archetype's colour and given its banner sprite when an Image is present.
        if (otherAbilitiesInfo != string.Empty)
        {
            infoOtherAbility.transform.parent.gameObject.SetActive(true);
            infoOtherAbility.text = otherAbilitiesInfo;
            infoOtherAbility.color = archetype.textColor;

            Image otherBannerImage = infoOtherAbility.transform.parent.GetComponent<Image>();
            if (otherBannerImage)
            {
                otherBannerImage.sprite = archetype.achetypeBanner;
            }
        }
        else
        {
            infoOtherAbility.transform.parent.gameObject.SetActive(false);
        }

        if (conditionsInfo != string.Empty)
        {
            infoCondition.transform.parent.gameObject.SetActive(true);
            infoCondition.text = conditionsInfo;
        }
        else
        {
            infoCondition.transform.parent.gameObject.SetActive(false);
        }

        materialStreamer = materialImage.GetComponent<SpriteStreamer>();
        if (materialStreamer == null)
        {
            materialStreamer = materialImage.gameObject.AddComponent<SpriteStreamer>();
        }
        materialStreamer.Sprite = ability.craftingMaterial.onDemandUISprite;

        int materialsCost = ability.GetUpgradeMaterialCost();
        int goldCost = ability.GetUpgradeGoldCost();

        materialCost.text = materialsCost.ToString();
        this.goldCost.text = goldCost.ToString();

        // Kept transparent until Update finds the material sprite ready.
        fader.alpha = 0;

        // Maxed wins first; otherwise unmet requirements take priority over having no points, and
        // only then is the ability upgradable.
        if (ability.Maxed)
        {
            footer.text = "TT_MAX_RANK".Localise();
            footer.color = maxedColor;
            state = EState.Maxed;
        }
        else
        {
            string requirementsInfo = string.Empty;

            // The tier check compares the archetype's skill level against the same table the tree
            // uses for its tier columns.
            if (ability.Archetype.SkillLevel < Globals.Instance.abilityTierSkillPointRequirements[(int)ability.unlockTier])
            {
                requirementsInfo += string.Format("TALENTS_POINTS SPENT".Localise(), Globals.Instance.abilityTierSkillPointRequirements[(int)ability.unlockTier]);
            }

            // Each prerequisite that is not fully upgraded adds one requirement line.
            for (int i = 0; i < ability.prerequisiteAbilities.Count; ++i)
            {
                if (ability.Archetype.HasFullyUpgradedAbility(ability.prerequisiteAbilities[i].Id) == false)
                {
                    if (requirementsInfo != string.Empty) requirementsInfo += "\n";
                    requirementsInfo += string.Format("TALENTS_ABILITY_MAXED".Localise(), ability.prerequisiteAbilities[i].abilityName.Localise());
                }
            }
            // Requirements 
            if (requirementsInfo != string.Empty)
            {
                requirementsInfo = string.Format("{0}\n{1}", "TT_REQUIREMENTS".Localise(), requirementsInfo);
                state = EState.Prerequisites;
                requirements.text = requirementsInfo;
            }
            else if (ability.Archetype.SkillPoints == 0)
            {
                footer.text = "TT_NO_POINTS".Localise();
                footer.color = noPointsColor;
                state = EState.NoPoints;
            }
            else
            {
                state = EState.CanUpgrade;
            }
        }

        CreateActivation();
        activation.Update();

        // The cost colours are set after the state and do not affect it; OnUpgrade does its own
        // material check.
        materialCost.color = Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= materialsCost ? canAffordColor : cantAffordColor;
        this.goldCost.color = Session.Instance.Player.Gold > -goldCost ? canAffordColor : cantAffordColor;
    }

    /// <summary>
    /// Returns when there are no skill points, and shows a message box when materials are short.
    /// Otherwise it requests the upgrade. Prerequisites are not rechecked here, because the button
    /// only shows in the CanUpgrade state.
    /// </summary>
    private void OnUpgrade()
    {
        if (ability.Archetype.SkillPoints == 0) { return; }

        if (Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) < ability.GetUpgradeMaterialCost())
        {
            // The shortfall shown is the cost minus the owned amount; "yes" opens the dungeon view
            // for that material.
            MessageBoxManager.Instance.Enqueue(
                string.Format("TAVERN_MISSING_MATERIAL".Localise(), ability.GetUpgradeMaterialCost() - Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial), ability.craftingMaterial.materialName.Localise()),
                false,
                new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonDataAction(
                        "FE_YES".Localise(),
                        (x) =>
                        {
                            GoToRelevantDungeonUI.Open(() => { }, ability.craftingMaterial);
                        }, MessageBox.ButtonData.ButtonType.Generic),
                    new MessageBox.ButtonDataAction(
                        "FE_NO".Localise(),
                        (x) =>
                        {
                            
                        }, MessageBox.ButtonData.ButtonType.Cancel),
                });
            return;
        }

        // The completion callback runs the tree's CompleteUpgrade, which notifies the node and
        // returns the state machine to its OK path, and then informs onboarding.
        Archetype.UpgradeAbility(ability, () =>
        {
            HeroManagementUI.Instance.talentTree.CompleteUpgrade();
            SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("UpgradeTalent");
        });
    }

    /// <summary>
    /// True when no streamer exists yet or when the streamer reports ready.
    /// </summary>
    public bool isReadyToDisplay
    {
        get
        {
            if (materialStreamer && materialStreamer.isReadyToDisplay == false)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Shows the panel once its sprite is ready and reapplies the activation rules each frame.
    /// </summary>
    void Update() {
        fader.alpha = isReadyToDisplay ? 1 : 0;
        activation.Update();
    }
}
