/*
 * Shows a discount badge on a store item UI while the Shop marks the item Discounted, reading the
 * percentage from its Discount component. Update hides the badge once the discount ends, and
 * nothing here shows it again.
 */
using UnityEngine;
using TMPro;

public class StoreItemDiscountUI : StoreItemUIBase {
	public GameObject discountElement;
	public TextMeshProUGUI discountText;

	public override StoreItem StoreItem {
		set {
			base.StoreItem = value;

			if((SingletonConfig<Shop>.Instance.GetStoreItemState(storeItem.Id) & Shop.StoreItemState.Discounted) == 0) {
				discountElement.SetActive(false);
			}
			else {
				discountText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), storeItem.GetComponent<Discount>().discountPercentage);
			}
		}
	}

	protected override void Update() {
		base.Update();

		if(storeItem != null) {
			if((SingletonConfig<Shop>.Instance.GetStoreItemState(storeItem.Id) & Shop.StoreItemState.Discounted) == 0) {
				discountElement.SetActive(false);
			}
		}
	}
}
