/*
 * Shows the VIP purchase panel: when enabled it loads the shop's "vip" items and wires buy
 * buttons, prices and duration labels to them by list position. While active it relabels itself
 * from the remaining VIP time and destroys itself when the shop leaves the VIP filter.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

public class ActivateVIPUI : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI title;

    [SerializeField]
    private TextMeshProUGUI description;

    [SerializeField]
    private List<Button> backButtons;

    [SerializeField]
    private List<Button> buyButtons;

    [SerializeField]
    private List<TextMeshProUGUI> prices;

    [SerializeField]
    private List<TextMeshProUGUI> purchaseDescriptions;

    private List<StoreItem> items;

    void OnEnable()
    {
        items = SingletonConfig<Shop>.Instance.GetItems("vip");

        // Existing listeners are cleared first so enabling the panel again does not stack
        // duplicate handlers on the same buttons.
        backButtons.ForEach(x => x.onClick.RemoveAllListeners());
        backButtons.ForEach(x => x.onClick.AddListener( ()=>{ Destroy(this.gameObject); }));
        buyButtons.ForEach(x => x.onClick.RemoveAllListeners());

        // The UI lists are matched to items by index, and items beyond a list's length just get no
        // button, price or label.
        for(int i = 0; i < items.Count; i++)
        {
            if( i < buyButtons.Count )
            {
                // The per-iteration copy is needed because the lambda would otherwise capture the
                // shared loop variable and, when clicked, index with items.Count.
                int index = i;
                buyButtons[i].onClick.AddListener( ()=>{ items[index].InitiatePurchase(1, 0); });
            }

            if( i < prices.Count )
            {
                prices[i].text = items[i].Cost;
            }

            if( i < purchaseDescriptions.Count )
            {
                purchaseDescriptions[i].text = VIPTimeItemUI.GetDurationString(items[i].GetComponent<Reward>().baseAmountOffset);
            }
        }
    }

    void Update()
    {
        int secondsLeft = SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft;
        // Any remaining VIP time (SecondsLeft above 0) switches both texts to the prolong wording,
        // otherwise the activate wording is used.
        title.text = (secondsLeft > 0) ? StringExtension.Localise("VIP_TIME_PROLONG") : StringExtension.Localise("VIP_TIME_ACTIVATE");
        description.text = (secondsLeft > 0) ? StringExtension.Localise("VIP_TIME_PROLONG_DESCRIPTION") : StringExtension.Localise("VIP_TIME_ACTIVATE_DESCRIPTION");

        if(Singleton<ShopUI>.Instance.ContentFilter != ShopUI.ShopContentFilter.VIP)
        {
            Destroy(this.gameObject);
        }
    }
}
