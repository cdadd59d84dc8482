/*
 * Drives a store tile for a free card pack that can be claimed again after each collection period.
 * Assigning StoreItem fills the titles, images and description and wires the show-details, open
 * and reduce-time buttons. Update then polls the Shop every frame for VIP time and the seconds
 * until the next free claim, and switches the tile between a countdown with a progress bar and an
 * open-now state. Tiles under the same parent coordinate through a broadcast OnItemSelected
 * message, so selecting one tile collapses another's open details. An optional CardPackTopPrizes
 * component on the same object receives the store item and is enabled only while details are
 * shown.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using AdvancedInspector;
using TMPro;

public class FreeCardPackButton : StoreItemUIBase
{
    [SerializeField] TextMeshProUGUI    timeLeft;
    [SerializeField] GameObject         timeLeftGroup;
    [SerializeField] TextMeshProUGUI    openNow;
    [SerializeField] Button             showDetails;
    [SerializeField] TextMeshProUGUI    title;
    [SerializeField] TextMeshProUGUI    detailsTitle;
    [SerializeField] GameObject         overviewTitleBar;
    [SerializeField] TextMeshProUGUI    description;
    [SerializeField] Image              image;
    [SerializeField] Image              insetImage;
    [SerializeField] GameObject         details;
    [SerializeField] Image              progress;
    [SerializeField] Button             openButton;
    [SerializeField] Button             reduceButton;
    [SerializeField] TextMeshProUGUI    reduceButtonText;
    [SerializeField] Image              reduceButtonImage;
    [SerializeField] Sprite             videoSprite;
    [SerializeField] Sprite             vipSprite;
    [SerializeField] TextMeshProUGUI    buttonDescription;
    [SerializeField] GameObject         banner;

    // Public methods.
    public void OnItemSelected(MonoBehaviour button)
    {
        // Runs for the tile that was clicked and for any tile whose details are already open.
        // Expanding one tile therefore closes the others, and clicking an open tile closes it.
        if (this == button || details.activeSelf == true)
        {
            ToggleDetails();
        }
    }

    // Private methods.
    private void ToggleDetails()
    {
        // Details are flipped first, and every later line reads the new details.activeSelf. The
        // banner, title bar and prize spinner therefore follow the new state rather than the old
        // one.
        details.SetActive(!details.activeSelf);
        banner.SetActive(!details.activeSelf);

        // Top prizes is a special case.
        if (GetComponent<CardPackTopPrizes>() != null)
        {
            // Tiles with top prizes keep their title bar and retitle it while details are open,
            // restoring the localised item name on close. Other tiles hide the overview title bar
            // instead.
            title.text = (details.activeSelf == true) ? "TOP_PRIZES".Localise() : storeItem.itemName.Localise();
        }
        else
        {
            overviewTitleBar.SetActive(!details.activeSelf);
        }

        // Turn on the visual top prize spinner.
        if (details.activeSelf == true)
        {
            // The prize spinner runs only while details are visible, so it stays idle for
            // collapsed tiles.
            if (GetComponent<CardPackTopPrizes>() != null)
            {
                GetComponent<CardPackTopPrizes>().enabled = true;
            }
        }
        else
        {
            if (GetComponent<CardPackTopPrizes>() != null)
            {
                GetComponent<CardPackTopPrizes>().enabled = false;
            }
        }
    }
    
    // StoreItemUIBase implementation
    public override StoreItem StoreItem
    {
        set
        {
            // The base setter must run first, because the lines below read the storeItem field
            // rather than value.
            base.StoreItem = value;

            // Set details inactive (for overview panel to focus on)
            details.SetActive(false);

            // Fill in the info based on our storeItem
            title.text = detailsTitle.text = storeItem.itemName.Localise();
            // "pack_image" is fetched from the item's OnDemandDependencies and handed to the
            // image's SpriteStreamer to load.
            image.GetComponent<SpriteStreamer>().Sprite = storeItem.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("pack_image");

            OnDemandSprite insetImageOnDemandSprite = storeItem.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("inset_image");
            // The inset image is optional; when the item has no "inset_image" dependency, its
            // object is hidden.
            if (insetImageOnDemandSprite == null)
            {
                insetImage.gameObject.SetActive(false);
            }
            else
            {
                insetImage.GetComponent<SpriteStreamer>().Sprite = insetImageOnDemandSprite;
            }

            description.text = storeItem.Description.Localise();

            // This is a slightly shitty way to get our UI's parent around
            showDetails.onClick.RemoveAllListeners();
            // Listeners are removed before adding, so assigning StoreItem again leaves a single
            // handler. A click broadcasts OnItemSelected to the parent and its children, each of
            // which toggles as described above. The ShopUI focuses this tile only if its details
            // ended up open.
            showDetails.onClick.AddListener(() =>
            {
                transform.parent.gameObject.BroadcastMessage("OnItemSelected", this, SendMessageOptions.DontRequireReceiver);

                if (details.activeSelf == true)
                {
                    Singleton<ShopUI>.Instance.Focus(transform);
                }
            });

            // Add open handler
            openButton.onClick.RemoveAllListeners();
            // Open always requests one unit with no extra.
            openButton.onClick.AddListener(() => storeItem.InitiatePurchase(1, 0));

            reduceButton.onClick.RemoveAllListeners();

            // The ad placement comes from the item's Free purchase data and is captured for the
            // rewarded-video call. With an empty placement, the reduce button gets no listener.
            string placement = storeItem.GetPurchaseData(StorePurchaseType.Free).adPlacement;

            if (string.IsNullOrEmpty(placement) == false)
            {
                reduceButton.onClick.AddListener(() => SingletonConfig<Shop>.Instance.GetComponent<Advertising>().ShowRewardedVideo(placement));
            }

            if (GetComponent<CardPackTopPrizes>() != null)
            {
                // The prize component gets the same item, so it shows this pack's prizes.
                GetComponent<CardPackTopPrizes>().StoreItem = storeItem;
            }
        }
    }

    protected override void Update()
    {
        // base.Update runs before the null check, so base behaviour continues even before an item
        // is assigned.
        base.Update();

        // Don't update unless we have a store item.
        if (storeItem == null)
        {
            return;
        }

        // Re-chosen every frame: the VIP sprite while any VIP time remains, the video sprite
        // otherwise.
        if (SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft > 0)
        {
            reduceButtonImage.sprite = vipSprite;
        }
        else
        {
            reduceButtonImage.sprite = videoSprite;
        }

        // A positive value means the pack is still cooling down; zero or less means it can be
        // opened now.
        int secondsLeft = SingletonConfig<Shop>.Instance.GetSecondsToNextFree(storeItem.Id);

        if (secondsLeft > 0)
        {
            timeLeftGroup.SetActive(true);
            openNow.gameObject.SetActive(false);

            string placement = storeItem.GetPurchaseData(StorePurchaseType.Free).adPlacement;
            // While waiting, an available rewarded-video placement replaces the open button with
            // the reduce button. Otherwise the open button stays visible but fully desaturated
            // (1), and the reduce button and its description are hidden.
            if (string.IsNullOrEmpty(placement) == false && SingletonConfig<Shop>.Instance.GetComponent<Advertising>().IsPlacementAvailable(placement))
            {
                openButton.gameObject.SetActive(false);
                reduceButton.gameObject.SetActive(true);
                buttonDescription.gameObject.SetActive(true);
            }
            else
            {
                openButton.gameObject.SetActive(true);
                openButton.GetComponent<UIDesaturate>().SetDesaturation(1);
                reduceButton.gameObject.SetActive(false);
                buttonDescription.gameObject.SetActive(false);
            }

            timeLeft.text = TimeSpan.FromSeconds(secondsLeft).ToPrettyString();
            // The fill grows from 0 to 1 as the wait elapses. For example, with a 14400 s period
            // and 3600 s left, fill = 1 - 3600/14400 = 0.75.
            progress.fillAmount = 1 - ((float)secondsLeft / (float)storeItem.GetPurchaseData(StorePurchaseType.Free).collectionPeriod.TotalSeconds);
            buttonDescription.text = "SHOP_REDUCE_REMAINING_TIME".Localise();
            // The localised amount format always receives the fixed value 1.
            reduceButtonText.text = string.Format("SHOP_REDUCE_REMAINING_TIME_AMOUNT".Localise(), 1);
        }
        else
        {
            timeLeftGroup.SetActive(false);
            openNow.gameObject.SetActive(true);

            openButton.gameObject.SetActive(true);
            // Desaturation 0 restores full colour once the pack is claimable.
            openButton.GetComponent<UIDesaturate>().SetDesaturation(0);
            reduceButton.gameObject.SetActive(false);
            buttonDescription.gameObject.SetActive(true);
            buttonDescription.text = ("ARENA_CHEST_READY_TO_COLLECT").Localise();
        }
    }
}
