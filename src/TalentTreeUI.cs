/*
 * Builds and animates a horizontally scrolling talent tree for one archetype. Initialise clears
 * the previous nodes and creates one tier column per tier enum value. It then places a node for
 * each non-Trait ability in its tier's column, and RebuildConnections draws the prerequisite links
 * between nodes. A StateMachine on the same object drives the upgrade overlay: OpenUpgradeUI fills
 * the TalentUpgradeUI panel and sends "Upgrade", CompleteUpgrade notifies the upgraded node and
 * sends "OK", and leaving Upgrade through OK refreshes the point labels. Update eases
 * visualSkillPointsSpent toward the archetype's skill level to animate the tier bars, and it
 * relies on the dictionaries that Initialise fills.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TalentTreeUI : MonoBehaviour
{
    public GameObject content;
    public GameObject upgradeContainer;
    public TalentUpgradeUI upgradeUI;

    public ScrollRect scrollRect;
    // Hack reference to all the images for each element on an archetype
    // Be EXTREMELY careful when re-arranging Card.ECardElement since it is prone to change in the future
    [Collection(typeof(Card.ECardElement))] public List<Sprite> bgImages;
    /// <summary>
    /// Indexed the same way as bgImages; the chosen prefab is instantiated as the only child of
    /// particlePos.
    /// </summary>
    [Collection(typeof(Card.ECardElement))] public List<GameObject> bgParticles;

    public Image bg;
    public GameObject particlePos;
    /// <summary>
    /// Only 75% of this height is used for node rows, centred on zero (see node placement in
    /// Initialise).
    /// </summary>
    public float nodesHeight;

    public GameObject TalentTreeNodePrefab;
    public GameObject TalentTreeTierPrefab;

    private Archetype Archetype;

    /// <summary>
    /// One tier UI per EAbliityTier value, keyed by tier; rebuilt on every Initialise and read by
    /// Update and UpdateUI.
    /// </summary>
    private Dictionary<ArchetypeAbility.EAbliityTier, TalentTreeTierUI> talentTreeTierContainers;
    /// <summary>
    /// Node transforms keyed by ability Id, used for line endpoints and for finding the node to
    /// notify after an upgrade; Trait abilities get no entry.
    /// </summary>
    private Dictionary<string, RectTransform> nodeRTs;

    public TMPro.TextMeshProUGUI skillPointsAvailable;

    public UILineSegmentRenderer activeLineRenderer;
    public UILineSegmentRenderer inactiveLineRenderer;

    public StateMachine SM; 
    /// <summary>
    /// Trails Archetype.SkillLevel; Update eases it toward the real value and drives the tier
    /// progress bars from it.
    /// </summary>
    public float visualSkillPointsSpent { get; set; }
    private ActivationController activation;

    public void ResetScrollbar() {
        scrollRect.horizontalNormalizedPosition = 0;
    }

    public void Awake()
    {
        SM = GetComponent<StateMachine>();
        
        activation = new ActivationController();
        // The upgrade panel is active only while the state machine is in "Upgrade"; Update
        // re-evaluates this rule every frame.
        activation.Add(upgradeContainer.gameObject, () => SM.CurrentState == "Upgrade"); 
        activation.Update();       
    }

    /// <summary>
    /// no_upgrade selects which of the archetype's two ability lists is shown and is passed on to
    /// each node.
    /// </summary>
    public void Initialise(Archetype a, bool no_upgrade)
    {
        this.Archetype = a;
        visualSkillPointsSpent = a.SkillLevel;

        upgradeUI.Initialise();

        if (this.Archetype != null)
        {
            skillPointsAvailable.text = string.Format("TT_AVAILABLE_POINTS".Localise(), this.Archetype.SkillPoints);
        }

        // Background and particles come from the first element only; with no elements, the
        // previous background and particles stay.
        if (a.elements.Count >= 1)
        {
            bg.sprite = bgImages[(int)a.elements[0]];
            foreach (Transform t in particlePos.transform) {
                Destroy(t.gameObject);
			}
            GameObject newParticles = Instantiate(bgParticles[(int)a.elements[0]]);
            newParticles.transform.SetParent(particlePos.transform, false);
        }



        // Clear Old
        List<GameObject> toDelete = new List<GameObject>();
        // Everything under content is removed except the two line renderers and the children named
        // ProgressBG and Hexagons, so those decorations survive a rebuild.
        foreach (Transform child in content.transform)
        {
            if (activeLineRenderer.gameObject != child.gameObject &&
                inactiveLineRenderer.gameObject != child.gameObject &&
                child.name != "ProgressBG" &&
                child.name != "Hexagons")
            {
                toDelete.Add(child.gameObject);
            }
        }

        for (int i = 0; i < toDelete.Count; ++i)
        {
            // Unity's Destroy takes effect only at the end of the frame, so detaching first keeps
            // the old children out of the forced layout rebuild below.
            toDelete[i].transform.parent = null;
            Destroy(toDelete[i]);
        }

        RectTransform contentRT = content.transform as RectTransform;
        contentRT.sizeDelta = Vector2.zero;
      
        // Create new
        talentTreeTierContainers = new Dictionary<ArchetypeAbility.EAbliityTier, TalentTreeTierUI>();
        List<ArchetypeAbility> abilities = no_upgrade ? this.Archetype.abilities : this.Archetype.Abilities;

        // One tier container per enum value, created in declaration order.
        Array values = Enum.GetValues(typeof(ArchetypeAbility.EAbliityTier));
        for (int i = 0; i < values.Length; ++i)
        {
            ArchetypeAbility.EAbliityTier tier = (ArchetypeAbility.EAbliityTier)values.GetValue(i);
            GameObject g = Instantiate(TalentTreeTierPrefab);
            g.transform.SetParent(content.transform, false);

            TalentTreeTierUI ttt = g.GetComponent<TalentTreeTierUI>();
            talentTreeTierContainers.Add(tier, ttt);
        }

        // Forces layout now so the tier columns are positioned this frame, before nodes are placed
        // and connection endpoints are read.
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentRT);

        ArchetypeAbility.EAbliityTier MaxRankAbilityTier = ArchetypeAbility.EAbliityTier.Tier1;
        foreach (var kvp in talentTreeTierContainers)
        {
            ArchetypeAbility.EAbliityTier tier = kvp.Key;
            TalentTreeTierUI tttU = kvp.Value;

            // The requirement table is indexed by the tier's integer value, so it needs an entry
            // for every tier.
            int unlockPointRequirement = Globals.Instance.abilityTierSkillPointRequirements[(int)tier];
            tttU.tierSkillPoints.text = unlockPointRequirement.ToString();
            // Only Tier1 shows the spent-points label and padding; every other tier shows its
            // unlock requirement instead.
            bool first = tier == ArchetypeAbility.EAbliityTier.Tier1;
            tttU.tierSkillPointsContainer.SetActive(first == false); // not the first
            tttU.pointsSpentContainer.SetActive(first);//first
            tttU.pointsSpentPadding.SetActive(first);//first

            if (first) { tttU.pointsSpent.text = string.Format("TT_SPENT_POINTS".Localise(), this.Archetype.SkillLevel); }

            // The last tier has no next requirement, so its own requirement serves as both bounds
            // of its progress range.
            int nextPointRequirement = (int)tier < (values.Length - 1) ? Globals.Instance.abilityTierSkillPointRequirements[(int)tier + 1] : unlockPointRequirement;
            tttU.tierUnlocked.gameObject.SetActive(this.Archetype.SkillLevel >= unlockPointRequirement);
            tttU.progressBar.fillAmount = APPUtils.LMap(this.Archetype.SkillLevel, unlockPointRequirement, nextPointRequirement, 0, 1);

            // update for scroll to current tier pos
            if (this.Archetype.SkillLevel >= unlockPointRequirement && this.Archetype.SkillLevel <= nextPointRequirement)
            {
                // A skill level exactly on a boundary matches two neighbouring tiers; whichever of
                // them is visited last is kept.
                MaxRankAbilityTier = tier;
            }
        }

        // Set scroll 
        float startPosScrollbar = APPUtils.LMap((int)MaxRankAbilityTier, 2, talentTreeTierContainers.Count - 1, 0, 1);
        // Tier index 2 maps to the start of the scroll range and the last tier index to the end,
        // so the view opens near the tier currently being filled.
        scrollRect.horizontalNormalizedPosition = startPosScrollbar;

        nodeRTs = new Dictionary<string, RectTransform>();

        for (int i = 0; i < abilities.Count; ++i)
        {
            // The Trait ability has no node; it is used as the limit-break source in the upgrade
            // panel.
            if (abilities[i].abilityType == ArchetypeAbility.AbilityType.Trait) { continue; }

            // Each node goes into the nodeContainer of its ability's unlock tier.
            GameObject g = Instantiate(TalentTreeNodePrefab);
            g.transform.SetParent(talentTreeTierContainers[abilities[i].unlockTier].nodeContainer, false);

            // uiRow 1 to 4 spread evenly from +0.375 to -0.375 of nodesHeight; with nodesHeight
            // 400, rows 1 to 4 sit at 150, 50, -50 and -150. Mathf.Lerp clamps, so rows outside 1
            // to 4 sit at the ends.
            float yPos = Mathf.Lerp((nodesHeight * 0.75f) * 0.5f, -(nodesHeight * 0.75f) * 0.5f, (abilities[i].uiRow - 1) / (4.0f - 1));
            g.transform.localPosition = new Vector3(g.transform.localPosition.x, yPos, 0);
            // Dictionary.Add throws if two abilities share an Id.
            nodeRTs.Add(abilities[i].Id, g.transform as RectTransform);

            TalentTreeNodeUI talentTreeNodeUI = g.GetComponent<TalentTreeNodeUI>();
            talentTreeNodeUI.Initialise(this, this.Archetype, abilities[i], no_upgrade);
        }

        // Drawn last because every link endpoint is looked up in nodeRTs.
        RebuildConnections();
    }

    /// <summary>
    /// Turns every prerequisite link into a polyline in content space. Lines go to the active
    /// renderer when the prerequisite is fully upgraded and to the inactive one otherwise. The
    /// ability list is reselected from whether the player owns the archetype, not from Initialise's
    /// flag. Each linked ability and prerequisite must have a node in nodeRTs or the lookup throws.
    /// </summary>
    private void RebuildConnections()
    {
        RectTransform contentRT = content.transform as RectTransform;
        bool no_upgrade = Session.Instance.Player.HasArchetype(this.Archetype) == false;
        List<ArchetypeAbility> abilities = no_upgrade ? this.Archetype.abilities : this.Archetype.Abilities;

        // Vertical shift applied to both ends of a link when its ability has several
        // prerequisites, so links arriving from above and from below don't overlap.
        float halfHoriz = 25f;
        List<UILineSegmentRenderer.Line> lines_active = new List<UILineSegmentRenderer.Line>();
        List<UILineSegmentRenderer.Line> lines_inactive = new List<UILineSegmentRenderer.Line>();
        for (int i = 0; i < abilities.Count; ++i)
        {
            for (int j = 0; j < abilities[i].prerequisiteAbilities.Count; ++j)
            {
                ArchetypeAbility prereqAbility = abilities[i].prerequisiteAbilities[j];
                ArchetypeAbility baseAbility = abilities[i];
                RectTransform prereq_rt = nodeRTs[abilities[i].prerequisiteAbilities[j].Id];
                RectTransform my_rt = nodeRTs[abilities[i].Id];

                // Both endpoints are converted into content's local space, which is shared by the
                // line renderers as children of content.
                Vector3 prereqPos = contentRT.InverseTransformPoint(prereq_rt.position);
                Vector3 myPos = contentRT.InverseTransformPoint(my_rt.position);

                // A prerequisite with a smaller row number sits higher on screen, so its link
                // shifts down by 25; one with a larger row number shifts up, and a same-row link
                // stays put.
                if (abilities[i].prerequisiteAbilities.Count > 1)
                {
                    if (prereqAbility.uiRow < baseAbility.uiRow)
                    {
                        prereqPos.y -= halfHoriz;
                        myPos.y -= halfHoriz;
                    }
                    else if (prereqAbility.uiRow > baseAbility.uiRow)
                    {
                        prereqPos.y += halfHoriz;
                        myPos.y += halfHoriz;
                    }
                }

                UILineSegmentRenderer.Line l = new UILineSegmentRenderer.Line();
                // A same-row link is a straight two-point line; any other link gets an elbow point
                // between its ends.
                if (prereqAbility.uiRow == baseAbility.uiRow)
                {
                    l.pts = new Vector2[2];
                    l.pts[0] = prereqPos;
                    l.pts[1] = myPos;
                }
                else
                {

                    l.pts = new Vector2[3];
                    // is the prereq on top of us
                    l.pts[0] = prereqPos;
                    // The elbow sits at the target's height, offset right of the prerequisite by
                    // height / tan 60°, which gives a 60° diagonal followed by a horizontal run; a
                    // 100-unit rise puts the elbow about 57.7 units right.
                    if (myPos.y < prereqPos.y)
                    {
                        var height = prereqPos.y - myPos.y;
                        var diagWidth = height / Mathf.Tan((Mathf.PI / 180.0f) * 60);
                        Vector2 elbow = new Vector2(prereqPos.x + diagWidth, myPos.y);
                        l.pts[1] = elbow;
                    }
                    else
                    {
                        var height = myPos.y - prereqPos.y;
                        var diagWidth = height / Mathf.Tan((Mathf.PI / 180.0f) * 60);
                        Vector2 elbow = new Vector2(prereqPos.x + diagWidth, myPos.y);
                        l.pts[1] = elbow;
                    }
                    l.pts[2] = myPos;
                }

                // Line colour depends only on the prerequisite being fully upgraded, not on the
                // dependent ability.
                if (this.Archetype.HasFullyUpgradedAbility(prereqAbility.Id))
                {
                    lines_active.Add(l);
                }
                else
                {
                    lines_inactive.Add(l);
                }
            }
        }

        activeLineRenderer.Lines = lines_active;
        inactiveLineRenderer.Lines = lines_inactive;

        activation.Update();
    }
    

    /// <summary>
    /// Eases the shown value toward the real skill level, scaled by deltaTime times 8. Within 0.1
    /// it snaps and redraws the connections, so line colours change only when the bar animation
    /// ends.
    /// </summary>
    void Update() {
        activation.Update();
        if (Archetype && visualSkillPointsSpent != Archetype.SkillLevel)
        {
            visualSkillPointsSpent = Mathf.Lerp(visualSkillPointsSpent, Archetype.SkillLevel, Time.deltaTime * 8);

            if (Mathf.Abs(visualSkillPointsSpent - Archetype.SkillLevel) < 0.1f)
            {
                visualSkillPointsSpent = Archetype.SkillLevel;
                RebuildConnections();
            }

            foreach (var kvp in talentTreeTierContainers)
            {
                int unlockPointRequirement = Globals.Instance.abilityTierSkillPointRequirements[(int)kvp.Key];
                // Tier indices below 8 read the next tier's requirement; higher indices reuse
                // their own as the upper bound.
                int nextPointRequirement = (int)kvp.Key < 8 ? Globals.Instance.abilityTierSkillPointRequirements[(int)kvp.Key + 1] : unlockPointRequirement;
                kvp.Value.progressBar.fillAmount = APPUtils.LMap(visualSkillPointsSpent, unlockPointRequirement, nextPointRequirement, 0, 1);
                kvp.Value.tierUnlocked.gameObject.SetActive(visualSkillPointsSpent >= unlockPointRequirement);
            }
        }
    }

    /// <summary>
    /// Only leaving Upgrade through the OK trigger refreshes the labels; any other transition
    /// leaves them unchanged.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        if (change.From == "Upgrade" && change.EventTrigger == "OK")
        {
            UpdateUI();
        }
    }

    /// <summary>
    /// Rewrites the available-points label and the Tier1 spent-points label; needs the tier
    /// containers built by Initialise.
    /// </summary>
    void UpdateUI()
    {
        if (this.Archetype != null)
        {
            skillPointsAvailable.text = string.Format("TT_AVAILABLE_POINTS".Localise(), this.Archetype.SkillPoints);

            TalentTreeTierUI ttt = talentTreeTierContainers[ArchetypeAbility.EAbliityTier.Tier1];

            ttt.pointsSpent.text = string.Format("TT_SPENT_POINTS".Localise(), this.Archetype.SkillLevel);
        }
    }
    
    /// <summary>
    /// The panel is filled before "Upgrade" is sent, so it already has content when the activation
    /// rule shows it.
    /// </summary>
    public void OpenUpgradeUI(Archetype a, ArchetypeAbility ability, bool no_upgrade) {
        upgradeUI.Initialise(a, ability, no_upgrade);

        SM.SendEvent("Upgrade");
        SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OpenUpgradeTalent");
    }

    /// <summary>
    /// Runs after an upgrade completes. It notifies the node for the upgraded ability, if that
    /// ability has one, then sends "OK", which leads OnStateMachineStateChange to refresh the
    /// labels.
    /// </summary>
    public void CompleteUpgrade() {
        if (upgradeUI.ability && nodeRTs.ContainsKey(upgradeUI.ability.Id))
        {
            RectTransform nodeRT = nodeRTs[upgradeUI.ability.Id];
            TalentTreeNodeUI ui = nodeRT.GetComponent<TalentTreeNodeUI>();

            ui.OnUpgrade();
        }

        SM.SendEvent("OK");
    }

}
