/*
 * Builds and drives a special-offer popup for one StoreItem. Assigning StoreItem fills in the text
 * and image, wires the buy and close buttons, and lays out the item's reward containers. It has to
 * run before Refresh, which reads storeItem. After that, Update polls the Shop singleton every
 * frame to update the countdown and progress bar, and destroys the popup when the timer reaches
 * zero. Start separately animates a clock hand on a fixed interval.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using System;

public class SpecialOfferContent : StoreItemUIBase {
    [SerializeField] private Transform cardLayout = null;
    [SerializeField] private Transform rewardLayout1 = null;
    [SerializeField] private Transform rewardLayout2 = null;
    [SerializeField] private TextMeshProUGUI title = null;
    [SerializeField] private TextMeshProUGUI timeLeft = null;
    [SerializeField] private Image progress = null;
    [SerializeField] private Transform clockHand = null;
    [SerializeField] private Text cost = null;
    [SerializeField] private Button noThanks = null;
    [SerializeField] private Button dimmer = null;
    [SerializeField] private Button buy = null;
    [SerializeField] private TextMeshProUGUI description = null;
    [SerializeField] private TextMeshProUGUI badgeText = null;
    [SerializeField] private Image image = null;
    [SerializeField] private Sprite rewardBGSprite = null;

    public override StoreItem StoreItem { 
        set {
            base.StoreItem = value;

            cost.text = storeItem.Cost;
            image.GetComponent<SpriteStreamer>().Sprite = storeItem.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("pack_image");
            title.text = storeItem.itemName.Localise();
            description.text = storeItem.Description.Localise();
            
            // Setup buttons
            buy.onClick.RemoveAllListeners();
            // The buy button always requests quantity 1 with extra 0, routed to whichever
            // StorePurchase component the item's GetComponent returns.
            buy.onClick.AddListener(() => {
                storeItem.InitiatePurchase(1, 0);
            });
            // Calling RemoveAllListeners before each AddListener keeps a repeated assignment from
            // stacking duplicate handlers. Both the dimmer and No Thanks close the popup by
            // destroying it.
            dimmer.onClick.RemoveAllListeners();
            dimmer.onClick.AddListener(() => Destroy(gameObject));
            noThanks.onClick.RemoveAllListeners();
            noThanks.onClick.AddListener(() => Destroy(gameObject));

            // Card rewards go into cardLayout as they are; other rewards get extra layout setup in
            // the loop below.
            List<RewardContainer> rewards = storeItem.GetComponents<RewardContainer>().ToList().FindAll(x => x.type == RewardContainerType.Card);
            foreach(RewardContainer container in rewards) {
                container.CreateRewardGO(false, true).transform.SetParent(cardLayout, false);
            }

            rewards = storeItem.GetComponents<RewardContainer>().ToList().FindAll(x => x.type != RewardContainerType.Card);
            for(int i = 0; i < rewards.Count; i++) {
                GameObject rewardGO = rewards[i].CreateRewardGO(false, false);
                // The first three non-card rewards fill rewardLayout1 and the rest go to
                // rewardLayout2. With five rewards, indices 0-2 land in the first layout and 3-4
                // in the second.
                rewardGO.transform.SetParent(i < 3 ? rewardLayout1 : rewardLayout2, false);

                rewardGO.GetComponent<RewardUI>().BG.sprite = rewardBGSprite;
                // The background gets a LayoutElement with ignoreLayout set, so layout groups skip
                // it and arrange only the other elements.
                LayoutElement element = rewardGO.GetComponent<RewardUI>().BG.gameObject.AddComponent<LayoutElement>();
                element.ignoreLayout = true;

                // Each reward cell asks its parent layout for a preferred size of 200 wide by 250
                // high.
                element = rewardGO.GetComponent<LayoutElement>();
                element.preferredHeight = 250f;
                element.preferredWidth = 200f;

                // The icon's existing LayoutElement is destroyed and replaced by a new one with a
                // preferred size of 150 by 160.
                element = rewardGO.GetComponent<RewardUI>().icon.GetComponent<LayoutElement>();
                Destroy(element);
                element = rewardGO.GetComponent<RewardUI>().icon.gameObject.AddComponent<LayoutElement>();
                element.preferredWidth = 150f;
                element.preferredHeight = 160f;
                
                element = rewardGO.GetComponent<RewardUI>().quantity.gameObject.AddComponent<LayoutElement>();
                element.preferredHeight = 50f;

                // The vertical group on the reward root stacks its children centred. It sizes
                // their heights from their LayoutElements without stretching, inside 20 units of
                // left, right and top padding.
                VerticalLayoutGroup group = rewardGO.AddComponent<VerticalLayoutGroup>();
                group.childAlignment = TextAnchor.MiddleCenter;
                group.childControlHeight = true;
                group.childControlHeight = true;
                group.childForceExpandHeight = false;
                group.childForceExpandWidth = false;
                group.padding.left = 20;
                group.padding.right = 20;
                group.padding.top = 20;
            }

            // The badge inserts the item's configured discount percentage into the localised
            // SHOP_DISCOUNTED_AMOUNT format.
            badgeText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), storeItem.DiscountPercentage);
            
            Refresh();
        }
    }

    private void Start() {
        // TickTock is invoked by its name as a string, so renaming the method stops the animation
        // without a compile error. It runs once immediately and then every 1.5 seconds.
        InvokeRepeating("TickTock", 0f, 1.5f);
    }

    private void TickTock() {
        // Each tick adds -90 degrees around z over 0.5 seconds with a bouncing ease, leaving a
        // second of rest before the next tick.
        iTween.RotateAdd(clockHand.gameObject, iTween.Hash(
            "amount", new Vector3(0, 0, -90f),
            "easetype", iTween.EaseType.easeOutBounce,
            "time", 0.5f
        ));
    }

    private void Refresh() {
        int totalSeconds = SingletonConfig<Shop>.Instance.GetStoreItemSecondsLeft(storeItem.Id);

        timeLeft.text = TimeSpan.FromSeconds(totalSeconds).ToPrettyString();
        // The fill is the fraction of time remaining: 1800 seconds left of 3600 gives a fill of
        // 0.5.
        progress.fillAmount = (float)totalSeconds / (float) SingletonConfig<Shop>.Instance.GetStoreItemTotalSeconds(storeItem.Id);

        // When the item is Limited and none are left, the buy button is desaturated. UIDesaturate
        // is added only if missing, so the per-frame calls reuse it. The click handler stays
        // attached, and StoreItem.InitiatePurchase then shows the sold-out message.
        if((SingletonConfig<Shop>.Instance.GetStoreItemState(storeItem.Id) & Shop.StoreItemState.Limited) != 0 && SingletonConfig<Shop>.Instance.GetStoreItemAmountLeft(storeItem.Id) <= 0) {
            UIDesaturate ds = buy.GetComponent<UIDesaturate>();
            if(ds == null) {
                ds = buy.gameObject.AddComponent<UIDesaturate>();
            }
            ds.SetDesaturation(1f);
        }
    }

    protected override void Update() {
        // base.Update only schedules destruction when storeItem is null. Destroy takes effect
        // later, so the guard below is still needed to avoid using a null item this frame.
        base.Update();

        if(storeItem == null) {
            // Assume it has been destroyed after the shop update
            return;
        }

        int totalSeconds = SingletonConfig<Shop>.Instance.GetStoreItemSecondsLeft(storeItem.Id);

        // Only an exact zero closes the popup; any other value just refreshes the display.
        if(totalSeconds == 0) {
            Destroy(gameObject);
        }
        else {
            Refresh();
        }
    }
}
