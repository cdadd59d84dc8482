/*
 * Builds the deduplicated grid of possible reward icons for the gauntlet floor-select screen.
 * ShowRewards destroys the previous slots and walks every floor's room rewards and failure
 * rewards. Each fixed reward and random reward set goes through a duplicate check before CreateGO
 * wraps its icon in a slot prefab. The two done-lists are shared state cleared on each call, so a
 * reward appears once per ShowRewards call even when many rooms grant it. Afterwards every slot is
 * recoloured and the grid container is resized and repositioned to fit its rows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GauntletFloorSelectRewardsUI : MonoBehaviour {
    /// <summary>
    /// Vertical offset applied to each icon inside its slot, in local units.
    /// </summary>
    private const float REWARD_ICON_HEIGHT_OFFSET = -10f;
    private const float ARBITRARY_SCROLL_HEIGHT_OFFSET = -10f;

    [SerializeField]
    private GauntletRecolouredElementChanger backgroundColourChanger;
    [SerializeField]
    private ScrollRect possibleRewardsScrollRect;
    [SerializeField]
    private GridLayoutGroup possibleRewardsLocation;
    [SerializeField]
    private GameObject rewardSlotPrefab;

    /// <summary>
    /// Slot instances created by CreateGO; owned here and destroyed at the start of each
    /// ShowRewards call.
    /// </summary>
    private List<GameObject> rewardDisplays = new List<GameObject>();
    /// <summary>
    /// Fixed rewards already shown in this pass, compared by rewardType only.
    /// </summary>
    private List<Reward> rewardsDone = new List<Reward>();
    /// <summary>
    /// Random sets already shown in this pass, compared by the rules in CreateRandomSetReward.
    /// </summary>
    private List<RandomRewardSet> randomsDone = new List<RandomRewardSet>();

    /// <summary>
    /// Elements passed to ShowRewards, reused when building random-set icons.
    /// </summary>
    private Card.ECardElement[] elements;

    public float DisplayHeight { get; private set; }

    public void ShowRewards(List<GauntletFloorRewards> allFloorRewards, Card.ECardElement[] elements) {
        this.elements = elements;
        // The background follows the current event's elements, while the elements argument drives
        // the icons instead.
        backgroundColourChanger.ShowElements(SingletonConfig<Gauntlet>.Instance.CurrentEvent.GauntletElements);

        while (rewardDisplays.Count > 0) {
            Destroy(rewardDisplays[0]);
            rewardDisplays.RemoveAt(0);
        }

        // Clearing both lists lets rewards seen in an earlier call be shown again.
        rewardsDone.Clear();
        randomsDone.Clear();

        for (int frp = 0; frp < allFloorRewards.Count; frp++) {
            for (int frr = 0; frr < allFloorRewards[frp].roomRewards.Count; frr++) {
                CreateRoomRewards(allFloorRewards[frp].roomRewards[frr], possibleRewardsLocation.transform);
            }

            // Failure rewards go through the same duplicate check as room rewards, after that
            // floor's rooms.
            CreateRoomRewards(allFloorRewards[frp].failureRewards, possibleRewardsLocation.transform);
        }


        for (int rd = 0; rd < rewardDisplays.Count; rd++) {
        
            // Each slot prefab is expected to carry a GauntletRecolouredElementChanger; icons use
            // the light colour variant because useDark is false.
            GauntletRecolouredElementChanger rewardIconRecolour = rewardDisplays[rd].GetComponent<GauntletRecolouredElementChanger>();
            rewardIconRecolour.ShowElements(elements, false);
        }

        // Height is rows times row pitch: with cellSize.y 100, spacing.y 10, 7 slots and
        // constraintCount 3, Ceil(7/3)=3 rows, so 110*3=330.
        DisplayHeight = (possibleRewardsLocation.cellSize.y + possibleRewardsLocation.spacing.y) * Mathf.Ceil((float)rewardDisplays.Count / possibleRewardsLocation.constraintCount);

        RectTransform rt = possibleRewardsLocation.transform as RectTransform;
        Vector3 size = rt.sizeDelta;
        size.y = DisplayHeight;
        rt.sizeDelta = size;
        // Centres the grid against the viewport, then shifts it down: with a 300-high viewport and
        // a height of 330, y = (300-330)*0.5-10 = -25.
        rt.localPosition = new Vector3(0, (possibleRewardsScrollRect.viewport.sizeDelta.y - DisplayHeight) * 0.5f + ARBITRARY_SCROLL_HEIGHT_OFFSET);
    }

    private void CreateRoomRewards(GauntletRoomRewards roomRewards, Transform parent)
    {
        // Both lists are walked from last to first, so when two fixed rewards share a type, the
        // later list entry is the one displayed.
        for (int i = roomRewards.fixedRewards.Count - 1; i >= 0; i--)
        {
            CreateRewardGO(roomRewards.fixedRewards[i], parent);
        }

        for (int i = roomRewards.randomRewards.Count - 1; i >= 0; i--)
        {
            CreateRandomSetReward(roomRewards.randomRewards[i], parent);
        }
    }
    
    private void CreateRewardGO(Reward generic_reward, Transform parent, bool show_quantity = false)
    {
        // Any earlier reward with the same rewardType blocks this one, even if its material or
        // amount differs.
        if (rewardsDone.Count > 0)
        {
            for (int c = 0; c < rewardsDone.Count; c++)
            {
                if (rewardsDone[c].rewardType == generic_reward.rewardType)
                {
                    return;
                }
            }
        }

        rewardsDone.Add(generic_reward);

        GameObject go = null;

        // Crafting materials need the specific material to build an icon; other types are built
        // from the type alone.
        if (generic_reward.rewardType == Reward.RewardType.CraftingMaterial)
        {
            go = RewardCollection.CreateMaterialGO(generic_reward.craftingMaterial, false, show_quantity, generic_reward.baseAmountOffset);
        }
        else
        {
            go = RewardCollection.CreateGenericRewardGO(generic_reward.rewardType, false, show_quantity, generic_reward.baseAmountOffset);
        }

        CreateGO(go, parent, show_quantity);
    }

    private void CreateRandomSetReward(RandomRewardSet rewardSet, Transform parent, bool show_quantity = false)
    {
        // A null set is skipped without being recorded.
        if (rewardSet == null)
        {
            return;
        }
        if (randomsDone.Count > 0)
        {
            for (int c = 0; c < randomsDone.Count; c++)
            {
                // Two sets count as the same only if rarity and the gauntlet-element flag match.
                // For non-gauntlet sets the SpecificElement flag must also match, and the Element
                // is compared only when a specific element is set.
                if (rewardSet.Rarity != randomsDone[c].Rarity) { continue; }
                if (rewardSet.isGauntletElement != randomsDone[c].isGauntletElement) { continue; }
                if (rewardSet.isGauntletElement == false && rewardSet.SpecificElement != randomsDone[c].SpecificElement) { continue; }
                if (rewardSet.isGauntletElement == false && rewardSet.SpecificElement == true && rewardSet.Element != randomsDone[c].Element) { continue; }

                // EvolutionMaterial, HeroRune and HeroCrystal form one group, so any of them
                // blocks any other of the three that passes the checks above. Every other set type
                // blocks only its own type.
                switch (randomsDone[c].RewardSet)
                {
                    case RandomRewardSet.RewardSetType.EvolutionMaterial:
                    case RandomRewardSet.RewardSetType.HeroRune:
                    case RandomRewardSet.RewardSetType.HeroCrystal:
                        if (rewardSet.RewardSet == RandomRewardSet.RewardSetType.EvolutionMaterial || rewardSet.RewardSet == RandomRewardSet.RewardSetType.HeroRune || rewardSet.RewardSet == RandomRewardSet.RewardSetType.HeroCrystal)
                        {
                            return;
                        }
                        break;
                    default:
                        if (rewardSet.RewardSet == randomsDone[c].RewardSet)
                        {
                            return;
                        }
                        break;
                }
            }
        }

        // Recorded before the icon is built, so a set whose icon comes back null still hides later
        // equivalent sets.
        randomsDone.Add(rewardSet);

        GameObject go = GauntletUI.GetRewardSetGO(rewardSet, false, false, show_quantity, elements);
        if (go == null)
        {
            return;
        }
        CreateGO(go, parent, show_quantity);
    }

    private void CreateRewardGO(RewardContainer reward, Transform parent, bool show_quantity = false)
    {
        CreateGO(reward.CreateRewardGO(true), parent, show_quantity);
    }
    
    private void CreateGO(GameObject rewardGO, Transform parent, bool show_quantity = false)
    {
        // Each icon gets its own slot; SetParent with false keeps local values so the grid layout
        // positions the slot.
        GameObject newRewardSlot = Instantiate(rewardSlotPrefab);
        newRewardSlot.transform.SetParent(parent, false);

        rewardGO.transform.SetParent(newRewardSlot.transform, false);
        // The icon sits slightly low and enlarged within its slot.
        rewardGO.transform.localPosition = new Vector3(0, REWARD_ICON_HEIGHT_OFFSET);
        rewardGO.transform.localScale = Vector3.one * 1.1f;

        // Icons without a RewardUI are placed as they are. Otherwise the quantity label follows
        // show_quantity, and the icon's own background is hidden so only the slot frame shows.
        RewardUI rewardUI = rewardGO.GetComponent<RewardUI>();
        if (rewardUI)
        {
            rewardUI.SetQuantityActive(show_quantity);
            if (rewardUI.BG)
            {
                rewardUI.BG.gameObject.SetActive(false);
            }
        }



        // Only the slot is tracked; destroying it later also removes the icon parented to it.
        rewardDisplays.Add(newRewardSlot);
    }
}
