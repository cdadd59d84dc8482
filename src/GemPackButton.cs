/*
 * Presents a gem pack as a store tile that expands from an overview into details. Assigning
 * StoreItem fills the name, image, gem count and price, wires the buy and show-details buttons,
 * and builds a slot for each extra reward. Update refreshes the gem count and the bonus-content
 * banner, timer and percentage every frame from the Shop. A broadcast OnItemSelected from the
 * show-details button closes another sibling tile's expanded details when this one opens.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using AdvancedInspector;
using TMPro;

public class GemPackButton : StoreItemUIBase
{
    [SerializeField] Button         buy;
    [SerializeField] TextMeshProUGUI gems;
    [SerializeField] TextMeshProUGUI detailsGems;
    [SerializeField] GameObject     overviewGemsPanel;
    [SerializeField] Image          image;
    [SerializeField] GameObject     details;
    [SerializeField] Button         showDetails;
    [SerializeField] Text           cost;
    [SerializeField] Text           buttonCost;
    [SerializeField] TextMeshProUGUI       title;
    [SerializeField] TextMeshProUGUI       detailsTitle;
    [SerializeField] Transform      extraRewardsParent;
    [SerializeField] GameObject     extraRewardSlot;
    [SerializeField] GameObject     overviewTitleBar;
    [SerializeField] GameObject     overviewCostPanel;
    [SerializeField] GameObject     bonusContentBanner;
    [SerializeField] TextMeshProUGUI       bonusContentBannerText;
    [SerializeField] GameObject     bonusContentTimerGroup;
    [SerializeField] TextMeshProUGUI       bonusContentTimerText;
    [SerializeField] Image          bonusContentProgress;
    [SerializeField] TextMeshProUGUI       bonusContentPercentage;
    [SerializeField] GameObject     bonusContentPercentageGroup;

    // Public methods.
    public void OnItemSelected(MonoBehaviour button)
    {
        // Toggles the clicked tile and any tile whose details are open, so expanding one closes
        // the others.
        if (this == button || details.activeSelf == true)
        {
            ToggleDetails();
        }
    }
    
    // Private methods.
    private void ToggleDetails()
    {
        // Details flip first; the three overview panels are then hidden while details show and
        // restored when they close.
        details.SetActive(!details.activeSelf);
        overviewTitleBar.SetActive(!details.activeSelf);
        overviewCostPanel.SetActive(!details.activeSelf);
        overviewGemsPanel.SetActive(!details.activeSelf);
    }

    // StoreItemUIBase implementation
    public override StoreItem StoreItem
    {
        set
        {
            base.StoreItem = value;

            // Set details inactive (for overview panel to focus on)
            details.SetActive(false);

            // Fill in the info based on our storeItem
            title.text = detailsTitle.text = storeItem.itemName.Localise();
            image.GetComponent<SpriteStreamer>().Sprite = storeItem.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("pack_image");
            // Gems is re-read every frame in UpdateBonusContent, so this value is refreshed with
            // the item's current amount.
            detailsGems.text = gems.text = storeItem.Gems.ToString();

            // Add gems handler
            buy.onClick.RemoveAllListeners();
            buy.onClick.AddListener(() => storeItem.InitiatePurchase(1, 0));

            // This is a slightly shitty way to get our UI's parent around
            showDetails.onClick.RemoveAllListeners();
            // Broadcasts to the parent and its children. The ShopUI focuses this tile only when
            // its details ended up open.
            showDetails.onClick.AddListener(() =>
            {
                transform.parent.gameObject.BroadcastMessage("OnItemSelected", this, SendMessageOptions.DontRequireReceiver);

                if (details.activeSelf == true)
                {
                    Singleton<ShopUI>.Instance.Focus(transform);
                }
            });

            // Modify text fills
            buttonCost.text = cost.text = storeItem.Cost;

            // Every reward container except a plain gem reward gets its own slot, since the gem
            // amount already appears in the gem fields. Slots are parented with worldPositionStays
            // false, so they take the local layout of extraRewardsParent.
            RewardContainer[] containers = storeItem.GetComponents<RewardContainer>();
            
            foreach (RewardContainer container in containers)
            {
                if (container.type != RewardContainerType.Reward ||
                    container.basicReward.rewardType != Reward.RewardType.Gems)
                {
                    GameObject parent = Instantiate(extraRewardSlot);
                    parent.transform.SetParent(extraRewardsParent, false);
                    var rewardGO = container.CreateRewardGO(true, false);
                    rewardGO.transform.SetParent(parent.transform, false);
                }
            }
        }
    }

    protected override void Update()
    {
        // base.Update runs before the null check, so base behaviour continues before an item is
        // assigned.
        base.Update();

        // Don't update unless we have a store item.
        if (storeItem == null)
        {
            return;
        }

        // Update the bonus content timers
        UpdateBonusContent();
    }

    // Private methods.
    void UpdateBonusContent()
    {
        detailsGems.text = gems.text = storeItem.Gems.ToString();

        // A result of zero or less hides the percentage, timer and banner together.
        int minSecondsLeft = SingletonConfig<Shop>.Instance.GetBonusContentMinSecondsLeft(storeItem.Id);

        if (minSecondsLeft <= 0)
        {
            bonusContentPercentageGroup.SetActive(false);
            bonusContentTimerGroup.SetActive(false);
            bonusContentBanner.SetActive(false);
        }
        else
        {
            bonusContentPercentageGroup.SetActive(true);
            bonusContentTimerGroup.SetActive(true);
            bonusContentBanner.SetActive(true);

            // Add up the amount
            float bonusAmount = 0f;

            // Starting at float.MaxValue means the first bonus always sets the banner text. After
            // that, only a strictly lower Priority replaces it, so among equal priorities the
            // first one found wins. Percentages from all bonuses are summed: bonuses of 10 and 15
            // show "+25%".
            float priorityAdjust = float.MaxValue;
            
            foreach (BonusContent bonusContent in storeItem.GetComponents<BonusContent>())
            {
                bonusAmount += bonusContent.ExtraAmountPercentage;
                if (priorityAdjust > bonusContent.Priority)
                {
                    priorityAdjust = bonusContent.Priority;
                    bonusContentBannerText.text = bonusContent.BannerString.Localise();
                }
            }
            
            bonusContentPercentage.text = string.Format("+{0}%", bonusAmount);
            // This fill drains as time passes: 1800 s left of 7200 s total gives 0.25.
            bonusContentProgress.fillAmount = (float)minSecondsLeft / (float)SingletonConfig<Shop>.Instance.GetBonusContentMinTotalSeconds(storeItem.Id);
            bonusContentTimerText.text = TimeSpan.FromSeconds(minSecondsLeft).ToPrettyString();
        }
    }
}
