/*
 * Shows one day cell of the login calendar in one of three looks chosen by its caller. Past shows
 * a claimed tick, hides the date and turns effects off. Current shows the date, adds a pulse and
 * turns effects on. Future shows the date with effects off. Each look sets the background colour
 * and decides whether the gift box image covers the reward.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DailyLoginItem : MonoBehaviour
{
	public Button button;
	public Color pastColor;
	public Color currentColor;
	public Color futureColor;
	public Image bg;
	public GameObject rewardContainer;
	public TextMeshProUGUI dateText;
	public Image claimedImage;
	public GameObject effects;

	public float scaleGiftBox = 1.0f;
	public float scaleReward = 1.0f;

	public void SetPastReward()
	{
		claimedImage.enabled = true;
		dateText.enabled = false;
		SetBG(DailyLoginItemStatus.Past);
		EnableGiftBoxImage(false);
		DeactivateEffects();
	}

	public void SetCurrentReward(int day, bool hide)
	{
		SetDate(day);
		SetBG(DailyLoginItemStatus.Current);
		// hide = true shows the gift box image at scaleGiftBox; false shows the bare reward at
		// scaleReward.
		EnableGiftBoxImage(hide);
		gameObject.AddComponent<UIPulse>();
		ActivateEffects();
	}

	public void SetFutureReward(int day, bool hide)
	{
		SetDate(day);
		SetBG(DailyLoginItemStatus.Future);
		EnableGiftBoxImage(hide);
		DeactivateEffects();
	}

	private void SetBG(DailyLoginItemStatus status)
	{
		switch (status)
		{
			case DailyLoginItemStatus.Past: bg.color = pastColor; break;
			case DailyLoginItemStatus.Current: bg.color = currentColor; break;
			case DailyLoginItemStatus.Future: bg.color = futureColor; break;
		}
	}

	private void SetDate(int day)
	{
		dateText.text = string.Format("{0}", day);
		dateText.enabled = true;
		claimedImage.enabled = false;
	}

	private void EnableGiftBoxImage(bool enable)
	{
		Image im = rewardContainer.GetComponent<Image>();

		// The image is optional; the scale still applies without it.
		if (im)
		{
			im.enabled = enable;
		}

		float final_scale;

		if (enable)
		{
			final_scale = scaleGiftBox;
		}
		else
		{
			final_scale = scaleReward;
		}

		// Example: scaleGiftBox 1.5 with enable true gives localScale (1.5, 1.5, 1); z always
		// stays 1.
		rewardContainer.transform.localScale = new Vector3(final_scale, final_scale, 1.0f);
	}

	public void ActivateEffects()
	{
		// This checks activeInHierarchy, so SetActive(true) is still called when only a parent is
		// inactive.
		if (!effects.activeInHierarchy)
		{
			effects.SetActive(true);
		}
	}

	public void DeactivateEffects()
	{
		if (effects.activeSelf)
		{
			effects.SetActive(false);
		}
	}
}
