/*
 * Base for store item UI: destroys itself once its item is null and reports its destruction back
 * to the item.
 */
using UnityEngine;

public abstract class StoreItemUIBase : MonoBehaviour {
	protected StoreItem storeItem;
	public virtual StoreItem StoreItem {
		get { return storeItem; }
		set {
			storeItem = value;
		}
	}

	protected virtual void Update() {
		if(storeItem == null) {
			Destroy(gameObject);
		}
	}

	void OnDestroy() {
		if(storeItem != null) {
			storeItem.OnUIDestroyed(this);
		}
	}
}
