/*
 * Shows a gem subscription offer as a store tile with collapsible details. Assigning StoreItem
 * copies the name, image and price into the tile. It also reads the item's Subscription component
 * for the duration, the initial gem grant, the per-collection gem amount and the max-stamina
 * bonus, and wires the buy and show-details buttons. There is no per-frame update, so these values
 * stay as they were at assignment. The broadcast OnItemSelected toggle shared with the other store
 * tiles closes one tile's details when another opens.
 */
using UnityEngine;
using UnityEngine.UI;
using AdvancedInspector;
using TMPro;

public class GemSubscriptionButton : StoreItemUIBase
{
    [SerializeField]
    TextMeshProUGUI title;
    [SerializeField]
    TextMeshProUGUI detailsTitle;
    [SerializeField]
    TextMeshProUGUI description;
    [SerializeField]
    Image image;
    [SerializeField]
    GameObject details;
    [SerializeField]
    Button showDetails;
    [SerializeField]
    Text cost;
    [SerializeField]
    Text buttonCost;
    [SerializeField]
    TextMeshProUGUI initialQuantity;
    [SerializeField]
    TextMeshProUGUI dropQuantity;
    [SerializeField]
    Button buy;
    [SerializeField]
    TextMeshProUGUI maxStaminaBonus;
    [SerializeField]
    GameObject overviewTitleBar;
    [SerializeField]
    GameObject overviewCostPanel;

    // Public methods.
    public void OnItemSelected(MonoBehaviour button)
    {
        // Toggles the clicked tile and any tile whose details are open.
        if (this == button || details.activeSelf == true)
        {
            ToggleDetails();
        }
    }

    // Private methods.
    private void ToggleDetails()
    {
        // The overview title and cost panels are hidden while details are visible and restored
        // when they close.
        details.SetActive(!details.activeSelf);
        overviewTitleBar.SetActive(!details.activeSelf);
        overviewCostPanel.SetActive(!details.activeSelf);
    }

    // StoreItemUIBase implementation.
    public override StoreItem StoreItem
    {
        set
        {
            // The base setter runs first because the lines below read the storeItem field.
            base.StoreItem = value;

            // Set details inactive (for overview panel to focus on)
            details.SetActive(false);

            // Fill in the info based on our storeItem
            title.text = detailsTitle.text = storeItem.itemName.Localise();
            // The localised description is a format string; DurationDays fills argument 0.
            description.text = string.Format(storeItem.Description.Localise(), storeItem.GetComponent<Subscription>().DurationDays);

            image.GetComponent<SpriteStreamer>().Sprite = storeItem.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("pack_image");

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

            buttonCost.text = cost.text = storeItem.Cost;

            // These calls require a Subscription component on the store item's object.
            initialQuantity.text = storeItem.GetComponent<Subscription>().GetInitialGems().ToString();
            dropQuantity.text = storeItem.GetComponent<Subscription>().GetCollectionGems().ToString();
            maxStaminaBonus.text = string.Format("GEM_SUBSCRIPTION_BONUS_STAMINA".Localise(), storeItem.GetComponent<Subscription>().MaxStaminaBonusPercentage);
            
            // Add gems handler
            buy.onClick.RemoveAllListeners();
            // Buy always requests one unit with no extra.
            buy.onClick.AddListener(() => storeItem.InitiatePurchase(1, 0));
        }
    }
}
