/*
 * A shop tile for a card pack, with an overview face and a details face, plus a row of toggles
 * that pick one of the shop's pack purchase options. Setting StoreItem fills the images and text,
 * wires the gem, fragment and details buttons, labels each option and calls Refresh. Refresh reads
 * the selected toggle's amount and extra into fields, and the buy buttons pass those fields to
 * InitiatePurchase. The details button broadcasts OnItemSelected to the sibling tiles, so each
 * tile can react for itself.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CardPackButton : StoreItemUIBase
{
	[SerializeField]
	private Image image;

	[SerializeField]
	private Image insetImage;

	[SerializeField]
	private TextMeshProUGUI title;

	[SerializeField]
	private TextMeshProUGUI detailsTitle;

	[SerializeField]
	private TextMeshProUGUI description;

	[SerializeField]
	private GameObject details;

	[SerializeField]
	protected Button showDetails;

	[SerializeField]
	protected Button buyGems;

	[SerializeField]
	protected Button buyFragments;

	[SerializeField]
	private TextMeshProUGUI cost;

	[SerializeField]
	private TextMeshProUGUI gemCost;

	[SerializeField]
	private TextMeshProUGUI fragmentCost;

	[SerializeField]
	protected List<Toggle> get;

	[SerializeField]
	private List<TextMeshProUGUI> getText;

	[SerializeField]
	protected List<GameObject> free;

	[SerializeField]
	private List<TextMeshProUGUI> freeText;

	[SerializeField]
	private GameObject overviewTitleBar;

	[SerializeField]
	private GameObject overviewCostPanel;

	/// <summary>
	/// The bonus count of the selected option, sent along with the purchase.
	/// </summary>
	private int extra;

	/// <summary>
	/// The pack count of the selected option; it stays 1 until Refresh finds a selected toggle.
	/// </summary>
	private int amount = 1;

	public Image Image
	{
		get
		{
			return image;
		}
	}

	public Button BuyGems
	{
		get
		{
			return buyGems;
		}
	}

	public Button BuyFragments
	{
		get
		{
			return buyFragments;
		}
	}

	public List<Toggle> Toggles
	{
		get
		{
			return get;
		}
	}

	/// <summary>
	/// Every sibling receives the broadcast. The chosen tile toggles, and any other tile with
	/// details open closes them, so at most one tile shows details.
	/// </summary>
	public void OnItemSelected(MonoBehaviour button)
	{
		if (this == button || details.activeSelf)
		{
			ToggleDetails();
		}
	}

	/// <summary>
	/// When opening, this fires an onboarding event and enables CardPackTopPrizes if it is present.
	/// The main title switches to top prizes only when that component exists; otherwise the
	/// overview title bar is hidden instead.
	/// </summary>
	protected void ToggleDetails()
	{
		if (!details.activeSelf)
		{
			SingletonConfig<global::Onboarding.OnboardingManager>.Instance.SendEvent("CardPackDetails");
			if (GetComponent<CardPackTopPrizes>() != null)
			{
				GetComponent<CardPackTopPrizes>().enabled = true;
			}
		}
		else if (GetComponent<CardPackTopPrizes>() != null)
		{
			GetComponent<CardPackTopPrizes>().enabled = false;
		}
		details.SetActive(!details.activeSelf);
		if (GetComponent<CardPackTopPrizes>() != null)
		{
			title.text = (details.activeSelf ? "TOP_PRIZES".Localise() : storeItem.itemName.Localise());
		}
		else
		{
			overviewTitleBar.SetActive(!details.activeSelf);
		}
		overviewCostPanel.SetActive(!details.activeSelf);
		// The selection resets to the first option on every open or close; this indexes get[0], so
		// at least one toggle is required.
		get[0].isOn = true;
		int i = 1;
		for (int count = get.Count; i < count; i++)
		{
			get[i].isOn = false;
		}
		Refresh();
	}

	public override StoreItem StoreItem
	{
		set
		{
			base.StoreItem = value;
			details.SetActive(false);
			image.GetComponent<SpriteStreamer>().Sprite = storeItem.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("pack_image");
			OnDemandSprite onDemandSprite = storeItem.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("inset_image");
			if (onDemandSprite == null)
			{
				insetImage.gameObject.SetActive(false);
			}
			else
			{
				insetImage.GetComponent<SpriteStreamer>().Sprite = onDemandSprite;
			}
			// Both titles start as the item name; ToggleDetails later swaps the main title.
			title.text = (detailsTitle.text = storeItem.itemName.Localise());
			description.text = storeItem.Description.Localise();
			// Old listeners are cleared before new ones are added, so a reused tile does not also
			// buy an earlier item.
			buyGems.onClick.RemoveAllListeners();
			buyGems.onClick.AddListener(delegate
			{
				// amount and extra are read at click time, so they reflect the last Refresh.
				storeItem.InitiatePurchase<GemPurchase>(amount, extra);
			});
			buyFragments.onClick.RemoveAllListeners();
			buyFragments.onClick.AddListener(delegate
			{
				storeItem.InitiatePurchase<FragmentPurchase>(amount, extra);
			});
			showDetails.onClick.RemoveAllListeners();
			showDetails.onClick.AddListener(delegate
			{
				base.transform.parent.gameObject.BroadcastMessage("OnItemSelected", this, SendMessageOptions.DontRequireReceiver);
			});
			// Text is set only for indexes that have a matching label or badge, and options beyond
			// those lists are skipped. A badge shows only when the option's extra is positive.
			int i = 0;
			for (int count = SingletonConfig<Shop>.Instance.PackPurchaseOptions.Count; i < count; i++)
			{
				if (i < getText.Count)
				{
					getText[i].text = string.Format("SHOP_GET_X".Localise(), SingletonConfig<Shop>.Instance.PackPurchaseOptions[i].amount);
				}
				if (i >= free.Count)
				{
					continue;
				}
				if (SingletonConfig<Shop>.Instance.PackPurchaseOptions[i].extra > 0)
				{
					free[i].SetActive(true);
					if (i < freeText.Count)
					{
						freeText[i].text = string.Format("SHOP_PLUS_X_FREE".Localise(), SingletonConfig<Shop>.Instance.PackPurchaseOptions[i].extra);
					}
				}
				else
				{
					free[i].SetActive(false);
				}
			}
			foreach (Toggle toggle in get)
			{
				toggle.onValueChanged.AddListener(delegate(bool on)
				{
					// Refreshing only on turn-on keeps the toggle that switches off from
					// recomputing.
					if (on)
					{
						Refresh();
					}
				});
			}
			if (GetComponent<CardPackTopPrizes>() != null)
			{
				GetComponent<CardPackTopPrizes>().StoreItem = storeItem;
			}
			Refresh();
		}
	}

	/// <summary>
	/// The shown cost is the unit cost times amount, e.g. 100 gems at amount 5 shows 500, and the
	/// cost label also gets the gem figure. If no toggle is on, the previous amount and labels
	/// stay.
	/// </summary>
	private void Refresh()
	{
		for (int i = 0; i < get.Count; i++)
		{
			if (get[i].isOn && i < SingletonConfig<Shop>.Instance.PackPurchaseOptions.Count)
			{
				amount = SingletonConfig<Shop>.Instance.PackPurchaseOptions[i].amount;
				extra = SingletonConfig<Shop>.Instance.PackPurchaseOptions[i].extra;
				string text = (gemCost.text = (cost.text = (storeItem.GetPurchaseData(StorePurchaseType.Gems).cost * amount).ToString()));
				fragmentCost.text = (storeItem.GetPurchaseData(StorePurchaseType.Fragments).cost * amount).ToString();
			}
		}
	}
}
