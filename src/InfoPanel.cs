/*
 * Manages a panel of info items and shows its background only while at least one item is active.
 * Adding, removing or toggling an item sets the Dirty flag. LateUpdate then counts the active
 * items and either resizes and shows the background or hides it, so the background is adjusted
 * after Update has run rather than on each change. The typed Add methods fill in the text for each
 * kind of item and return it, so callers can later toggle or remove it.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using TMPro;

public class InfoPanelItem
{
    GameObject InfoItem;
    float RemainingTime;
}

public class InfoPanel : MonoBehaviour
{
	public RectTransform BackgroundRect;
	public RectTransform ItemsRect;
	public InfoItemTargeting TargetingInfoPrefab;
	public InfoItemSimple TargetingAdditionalInfoPrefab;
    public InfoItemSimple PlayerTurnInfoPrefab;

    bool Dirty;
	List<InfoItemBase> InfoItems;

	void Awake()
	{
		InfoItems = new List<InfoItemBase>();
	}

	void LateUpdate()
	{
		if(Dirty)
		{
			int visible_count = 0;
			foreach(InfoItemBase item in InfoItems)
			{
				if(item.gameObject.activeSelf)
				{
					visible_count++;
				}
			}

			if(visible_count > 0)
			{
				// Height is copied from ItemsRect so the background matches the items' content,
				// while its current width is kept.
				Rect rect = BackgroundRect.rect;
				rect.height = ItemsRect.rect.height;
				BackgroundRect.sizeDelta = new Vector2(rect.width, rect.height);
				BackgroundRect.gameObject.SetActive(true);
			}
			else
			{
				BackgroundRect.gameObject.SetActive(false);
			}
		}
	}

	public void SetItemVisible(InfoItemBase item, bool visible)
	{
        Dirty = true;
        item.gameObject.SetActive(visible);
	}

	public void RemoveItem(InfoItemBase item)
	{
        Dirty = true;
        // The item is taken out of the list before its object is destroyed, so LateUpdate no
        // longer counts it.
        InfoItems.Remove(item);
		Destroy(item.gameObject);
	}

	public InfoItemTargeting AddTargetingInfo(string attacker_text, string defender_text, string weaknesses, string resistances)
	{
		InfoItemTargeting item = CreateInfoItem(TargetingInfoPrefab);
		item.AttackerText.text = attacker_text;
		item.DefenderTexts = new List<string>();
		item.DefenderTexts.Add(defender_text);
		// Empty strings are skipped so the rotation only shows entries with content. The defender
		// text always comes first and is shown at once.
		if(weaknesses != string.Empty)
		{
			item.DefenderTexts.Add(weaknesses);
		}
		if(resistances != string.Empty)
		{
			item.DefenderTexts.Add(resistances);
		}
		item.DefenderText.text = defender_text;
		return item;
	}

	public InfoItemSimple AddAdditionalTargetingInfo(string text)
	{
		InfoItemSimple item = CreateInfoItem(TargetingAdditionalInfoPrefab);
		item.Text.text = text;
		return item;
	}

    public InfoItemSimple AddPlayerTurnInfo(Combatant combatant)
    {
        InfoItemSimple item = CreateInfoItem(PlayerTurnInfoPrefab);
        // Unity's implicit bool checks skip setting the text if the item, its label, the combatant
        // or the localisation manager is missing or destroyed.
        if (item && item.Text && combatant && LocalisationManager.Instance)
        {
            // TextMeshPro rich-text tags colour the upper-cased title green and the localised
            // prompt cyan.
            item.Text.text = "<color=#00ff00ff>" + combatant.Title.ToUpper() + ":</color> <color=#00ffffff>" + LocalisationManager.Instance.GetLocalisedText("Time to make your move!") + "</color>";
        }
        return item;
    }

    T CreateInfoItem<T>(T prefab) where T : InfoItemBase
	{
        // Marks the panel so the next LateUpdate recounts its items.
        Dirty = true;
        return null;
	}
}
