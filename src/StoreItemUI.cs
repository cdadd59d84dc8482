/*
 * Sets a store item's localised title once and refreshes its cost every frame, so changes to the
 * cost string appear without reassigning the item. It prefers the TextMeshPro cost field and falls
 * back to the legacy Text one.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class StoreItemUI : StoreItemUIBase {
    public TextMeshProUGUI title;
    public TextMeshProUGUI cost;
    public Text dynamicFontCost;

    public override StoreItem StoreItem {
        set {
            base.StoreItem = value;
            title.text = value.itemName.Localise();
            if(cost != null) {
                cost.text = value.Cost;
            }
            else if(dynamicFontCost != null) {
                dynamicFontCost.text = value.Cost;
            }
        }
    }

    protected override void Update() {
        base.Update();
        if(storeItem != null) {
        	if(cost != null) {
                cost.text = storeItem.Cost;
            }
            else if(dynamicFontCost != null) {
                dynamicFontCost.text = storeItem.Cost;
            }
        }
    }
}
