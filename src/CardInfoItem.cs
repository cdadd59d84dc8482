/*
 * Fills one info row from a Card.InfoItem: icon and tint, description with an optional duration
 * line, perk chance, and a dimmed look for perks not held. Rows whose item lacks a value hide the
 * matching element.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class CardInfoItem : MonoBehaviour
{
	public Image Icon;
	public CanvasGroup Dimmer;
	public TMPro.TextMeshProUGUI PerkChance;
	public TMPro.TextMeshProUGUI Text;
	public TMPro.TextMeshProUGUI Duration;
	private Action OnClickCallback;

	public void Init(Card.InfoItem item)
	{
		if (item.Icon == null)
		{
			if (this.Icon)
			{
				this.Icon.gameObject.SetActive(false);
			}
		}
		else if (this.Icon)
		{
			this.Icon.sprite = item.Icon;
			this.Icon.color = item.Tint;
		}
		if (this.Text)
		{
			// An empty description hides the text; a non-empty duration is added as a second, cyan
			// line.
			if (item.Description == string.Empty)
			{
				this.Text.gameObject.SetActive(false);
			}
			else if (item.Duration == string.Empty)
			{
				this.Text.text = item.Description;
			}
			else
			{
				this.Text.text = string.Format("{0}\n<color=#00ffff>{1}</color>", item.Description, item.Duration);
			}
		}
		if (this.PerkChance)
		{
			// The perk chance shows only for perks and only when Game.Instance is null.
			if (item.IsPerk && Game.Instance == null)
			{
				this.PerkChance.text = string.Format("PERK_CHANCE".Localise(), item.PerkChance);
			}
			else
			{
				this.PerkChance.gameObject.SetActive(false);
			}
		}
		if (item.LinkAction != null)
		{
			this.OnClickCallback = item.LinkAction;
		}
		// A perk the card doesn't have is dimmed to 30% opacity.
		if (item.IsPerk && !item.IsPerked && this.Dimmer)
		{
			this.Dimmer.alpha = 0.3f;
		}
	}

	public void OnClick()
	{
		if (this.OnClickCallback != null)
		{
			return;
		}
	}
}
