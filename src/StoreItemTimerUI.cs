/*
 * Shows a countdown on a store item UI, refreshed when the item is assigned and every frame.
 * Discount time takes precedence over expiry time. With 3725 seconds left, the {0:c} format shows
 * 01:02:05. At zero or less the timer hides, and the UI of an expiring item is destroyed.
 */
using System;
using UnityEngine;
using TMPro;

public class StoreItemTimerUI : StoreItemUIBase {
	public GameObject timer;
	public TextMeshProUGUI timerText;

	public override StoreItem StoreItem {
		set {
			base.StoreItem = value;

			SetText();
		}
	}

	protected override void Update() {
		base.Update();
		SetText();
	}

	private void SetText() {
		if(storeItem == null) {
			return;
		}

		var state = SingletonConfig<Shop>.Instance.GetStoreItemState(storeItem.Id);

		int totalSeconds = 0;
		if((state & Shop.StoreItemState.Discounted) != 0) {
			totalSeconds = SingletonConfig<Shop>.Instance.GetDiscountSecondsLeft(storeItem.Id);
		}
		else if((state & Shop.StoreItemState.Expires) != 0) {
			totalSeconds = SingletonConfig<Shop>.Instance.GetStoreItemSecondsLeft(storeItem.Id);
		}

		if(totalSeconds > 0) {
			TimeSpan timeSpan = new TimeSpan(0, 0, totalSeconds);
			timerText.text = string.Format("{0:c}", timeSpan);
		}
		else {
			timer.SetActive(false);

			if((state & Shop.StoreItemState.Expires) != 0) {
				Destroy(gameObject);
			}
		}
	}
}
