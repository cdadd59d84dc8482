/*
 * Wires every button under this store entry, inactive ones included, to one click action chosen
 * when the store item is assigned: opening the item's content preview if it has a content prefab,
 * otherwise buying it directly.
 */
using UnityEngine;
using TMPro;

public class HeroPackButton : StoreItemUI
{
    public override StoreItem StoreItem
    {
        set
        {
            // The base setter runs before the buttons are wired, because the listeners read
            // storeItem.
            base.StoreItem = value;
            UnityEngine.UI.Button[] buttons = this.GetComponentsInChildren<UnityEngine.UI.Button>(true);
            foreach (var button in buttons)
            {
                if (!storeItem.contentUIPrefab.IsNull)
                {
                    button.onClick.AddListener(() =>
                    {
                        StartCoroutine(storeItem.LoadAndInstantiateContentUI());
                    }
                    );
                }
                else
                {
                    button.onClick.AddListener(() =>
                    {
                        storeItem.InitiatePurchase(1, 0);
                    }
                    );
                }
            }
        }
    }
}
