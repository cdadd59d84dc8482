/*
 * Builds the reward panel for one gauntlet room. ShowRewards destroys slots left from the previous
 * call, then wraps each fixed reward and each random reward set in a new rewardSlotPrefab instance
 * under the grid. It recolours every slot for the given elements and sizes the panel from the
 * number of grid rows. Every reward object passes through CreateGO, which parents it, hides its
 * background, shifts its icon and quantity text, and records the slot in rewardDisplays. The
 * elements field is set first because CreateRandomSetReward reads it.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;

public class GauntletRoomRewardDisplay : MonoBehaviour
{
    private const float DISPLAY_SPACING = 30f;
    private const float REWARD_ICON_HEIGHT_OFFSET = -5f;
    private const float REWARD_QUANTITIY_TEXT_HEIGHT_OFFSET = 12f;

    [SerializeField] LayoutElement layoutElement;
    [SerializeField] GridLayoutGroup rewardsGrid;
    [SerializeField] TextMeshProUGUI titleText;
    [SerializeField] GameObject tickImage;

    [SerializeField] GameObject rewardSlotPrefab;

    List<GameObject> rewardDisplays = new List<GameObject>();
    Card.ECardElement[] elements;

    public float DisplayHeight { get; private set; }
    public bool HasBeenCollected { get; private set; }

    public void ShowRewards(GauntletRoomRewards roomRewards, int roomIdx, Card.ECardElement[] elements)
    {
        this.elements = elements;
        titleText.text = string.Format(StringExtension.Localise("GAUNTLET_MILESTONE_TITLE"), roomIdx + 1);
        // A room counts as collected only while an attempt is running and that attempt has moved
        // past this room; with no attempt the tick stays hidden.
        HasBeenCollected = SingletonConfig<Gauntlet>.Instance.CurrentAttempt != null && SingletonConfig<Gauntlet>.Instance.CurrentAttemptRoomIndex > roomIdx;
        tickImage.SetActive(HasBeenCollected);

        RewardGroup rg = new RewardGroup();
        if (Gauntlet.DO_DEBUG)
        {
            Debug.Log(Gauntlet.LOG_PREFIX + "Room Rewards [" + roomIdx + "]. Num fixed rewards [" + (roomRewards == null ? "NULL" : roomRewards.fixedRewards.Count.ToString()) + "]");
        }

        // Without this clear, repeated ShowRewards calls would stack old slots in the grid and
        // inflate the row count used for the height.
        while(rewardDisplays.Count > 0)
        {
            Destroy(rewardDisplays[0]);
            rewardDisplays.RemoveAt(0);
        }

        // Both loops walk their lists backwards, so the last fixed reward is placed in the grid
        // first, and fixed rewards come before random sets.
        for (int i = roomRewards.fixedRewards.Count - 1; i >= 0; --i)
        {
            CreateRewardGO(roomRewards.fixedRewards[i], rewardsGrid.transform);
        }

		for (int i = roomRewards.randomRewards.Count - 1; i >= 0; i--)
		{
			CreateRandomSetReward(roomRewards.randomRewards[i], rewardsGrid.transform);
		}

		for (int i = 0; i < rewardDisplays.Count; ++i)
		{
			// Each slot built from rewardSlotPrefab is expected to carry a
			// GauntletRecolouredElementChanger.
			var rewardChanger = rewardDisplays[i].GetComponent<GauntletRecolouredElementChanger>();
			rewardChanger.ShowElements(elements, false);
		}

		// Rows are slot count over constraintCount, rounded up. For example, 7 slots with
		// constraintCount 3 gives Ceil(2.33) = 3 rows, each adding one cell height plus spacing.
		DisplayHeight = DISPLAY_SPACING + titleText.rectTransform.sizeDelta.y + (rewardsGrid.cellSize.y + rewardsGrid.spacing.y) * Mathf.Ceil((float)rewardDisplays.Count / (float)rewardsGrid.constraintCount);
        // The parent layout reserves this height; GauntletTeamSelectRewardsUI also sums
        // DisplayHeight to size its scroll content.
        layoutElement.minHeight = DisplayHeight;
    }

    /// <summary>
    /// Null rewards are skipped. Crafting materials are built from their specific material, and
    /// every other type from its reward type alone; both paths pass baseAmountOffset.
    /// </summary>
    private void CreateRewardGO(Reward generic_reward, Transform parent, bool show_quantity = true)
    {
        if (generic_reward == null)
            return;

        GameObject reward_go = null;
        if (generic_reward.rewardType == Reward.RewardType.CraftingMaterial)
        {
            reward_go = RewardCollection.CreateMaterialGO(generic_reward.craftingMaterial, false, show_quantity, generic_reward.baseAmountOffset);
        }
        else
        {
            reward_go = RewardCollection.CreateGenericRewardGO(generic_reward.rewardType, false, show_quantity, generic_reward.baseAmountOffset);
        }
        CreateGO(reward_go, parent, show_quantity);
    }

    private void CreateRandomSetReward(RandomRewardSet rewardSet, Transform parent, bool show_quantity = true)
    {
        if (rewardSet == null)
            return;

        // When no object can be built for the set, no slot is added, so the height counts only
        // displayed rewards.
        var rewardGO = GauntletUI.GetRewardSetGO(rewardSet, false, false, show_quantity, elements);
        if (rewardGO == null)
        {
            return;
        }
        CreateGO(rewardGO, parent, show_quantity);
    }

    /// <summary>
    /// This overload defaults to hiding the quantity, unlike the two above.
    /// </summary>
    private void CreateRewardGO(RewardContainer reward, Transform parent, bool show_quantity = false)
    {
        CreateGO(reward.CreateRewardGO(true, false), parent, show_quantity);
    }

    private void CreateGO(GameObject rewardGO, Transform parent, bool show_quantity = false)
    {
        GameObject go = Instantiate(rewardSlotPrefab);
        go.transform.SetParent(parent, false);
        rewardGO.transform.SetParent(go.transform, false);
        rewardGO.transform.localPosition = Vector3.zero;
        rewardGO.transform.localScale = Vector3.one * 1.1f;

        // With a RewardUI, the icon drops 5 and the quantity rises 12 in local units. If there is
        // no icon, or no RewardUI at all, the whole reward object is lowered by 5 instead.
        RewardUI rUI = rewardGO.GetComponent<RewardUI>();
        if (rUI != null)
        {
            rUI.SetQuantityActive(show_quantity);
            if (rUI.BG)
            {
                rUI.BG.gameObject.SetActive(false);
            }
            if (rUI.icon != null)
            {
                Vector3 iconPos = rUI.icon.transform.localPosition;
                iconPos.y += REWARD_ICON_HEIGHT_OFFSET;
                rUI.icon.transform.localPosition = iconPos;
            }
            else
            {
                rewardGO.transform.localPosition = new Vector3(0f, REWARD_ICON_HEIGHT_OFFSET, 0);
            }

            if (rUI.quantity != null)
            {
                Vector3 quantityPos = rUI.quantity.transform.localPosition;
                quantityPos.y += REWARD_QUANTITIY_TEXT_HEIGHT_OFFSET;
                rUI.quantity.transform.localPosition = quantityPos;
            }
        }
        else
        {
            rewardGO.transform.localPosition = new Vector3(0f, REWARD_ICON_HEIGHT_OFFSET, 0);
        }
        // Only the wrapper slot is tracked; destroying it also removes the reward object parented
        // beneath it.
        rewardDisplays.Add(go);
    }
}
