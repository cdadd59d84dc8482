/*
 * Side button for a timed special offer. Setting StoreItem fills the cost, image, title and
 * discount badge and wires the click to open the item's content UI. Each frame it shows the time
 * left and a progress fill, and it destroys itself once the shop reports zero seconds.
 */
using BestHTTP;
using Newtonsoft.Json;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SpecialOfferButton : StoreItemUIBase
{
	[SerializeField]
	private Button button;
	[SerializeField]
	private Image image;
	[SerializeField]
	private Transform clockHand;
	[SerializeField]
	private Text cost;
	[SerializeField]
	private TextMeshProUGUI timeLeft;
	[SerializeField]
	private Image progress;
	[SerializeField]
	private TextMeshProUGUI title;
	[SerializeField]
	private TextMeshProUGUI badgeText;

	public override StoreItem StoreItem
	{
		set
		{
			base.StoreItem = value;
			cost.text = storeItem.Cost;
			image.GetComponent<SpriteStreamer>().Sprite = storeItem.GetComponent<OnDemandDependencies>().Get<OnDemandSprite>("pack_image");
			title.text = storeItem.itemName.Localise();

            // Clearing first stops repeated assignments from stacking click handlers.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => 
            {
                StartCoroutine(storeItem.LoadAndInstantiateContentUI()); 
            });
			badgeText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), storeItem.DiscountPercentage);
		}
	}

	// Use this for initialization
	void Start ()
	{
		InvokeRepeating("TickTock", 0, 1.5f);
	}

	/// <summary>
	/// Called every 1.5 seconds from Start; each call turns the hand a further -90 degrees about z
	/// with a bounce over 0.5 seconds.
	/// </summary>
	void TickTock()
	{
		iTween.RotateAdd(clockHand.gameObject, iTween.Hash("amount", new Vector3(0, 0, -90.0f), "easetype", iTween.EaseType.easeOutBounce, "time", 0.5f));
	}

	protected override void Update ()
	{
		base.Update();

		if(storeItem == null)
		{
			return;
		}

		// An id unknown to the shop also reads as 0 and removes the button. The fill is remaining
		// over total; for example, 45 of 180 seconds gives 0.25.
		int secondsLeft = SingletonConfig<Shop>.Instance.GetStoreItemSecondsLeft(storeItem.Id);
		if(secondsLeft == 0)
		{
			Destroy(gameObject);
		}
		else
		{
			timeLeft.text = TimeSpan.FromSeconds(secondsLeft).ToPrettyString();
			progress.fillAmount = (float)secondsLeft / (float)SingletonConfig<Shop>.Instance.GetStoreItemTotalSeconds(storeItem.Id);
		}
    }
}
