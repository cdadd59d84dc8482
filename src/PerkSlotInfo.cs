/*
 * One perk row in the fusion screen, built by CardFusionUI.RefreshPerks; its button calls
 * CardFusionUI.FuseCard with the row's perk, and FuseCard locks every row through Enable.
 */
using UnityEngine;
using UnityEngine.UI;

public class PerkSlotInfo : MonoBehaviour
{
	public GameObject perkButton;
	public Image perkButtonIcon;
	public TMPro.TextMeshProUGUI perkIncrease;
	public GameObject perkIconContainer;
	public Image perkIcon;
	public TMPro.TextMeshProUGUI perkDescription;
	public TMPro.TextMeshProUGUI perkMaxedOut;
	public UIDesaturate desaturation;

	public void Initialise(PerkActivator perk, Card.InfoItem info, float increase, bool maxed_out, bool button_active = true)
	{
		// Three layouts: maxed out shows the icon and the maxed-out label; not maxed but
		// button_active false (too few wildcards) shows the icon and description; otherwise the
		// button and description.
		this.perkButton.SetActive(!maxed_out && button_active);
		this.perkDescription.gameObject.SetActive(!maxed_out);
		this.perkIconContainer.SetActive(maxed_out || !button_active);
		this.perkMaxedOut.gameObject.SetActive(maxed_out);
		if (info.Icon)
		{
			this.perkButtonIcon.sprite = info.Icon;
			this.perkIcon.sprite = info.Icon;
		}
		else
		{
			this.perkButtonIcon.gameObject.SetActive(false);
		}
		this.perkDescription.text = info.Description;
		// increase is already a percentage, e.g. 5 shows "+5".
		this.perkIncrease.text = string.Format("+{0}", increase.ToString());
		if (!maxed_out && button_active)
		{
			this.perkButton.GetComponent<Button>().onClick.RemoveAllListeners();
			this.perkButton.GetComponent<Button>().onClick.AddListener(delegate
			{
				Singleton<CardFusionUI>.Instance.FuseCard(perk);
			});
		}
		this.Enable(true);
	}

	public void Enable(bool enable)
	{
		// Enable(false) fully desaturates the row and disables its button; Enable(true) restores
		// both.
		float fade = (enable ? 0f : 1f);
		this.desaturation.SetDesaturation(fade);
		this.perkButton.GetComponent<Button>().enabled = enable;
	}
}
