/*
 * Badge shown by CardFusionUI.FuseCard after a fusion, with the perk icon (hidden when missing)
 * and "+" plus the percentage gained.
 */
using UnityEngine;
using UnityEngine.UI;

public class PerkUpgraded : MonoBehaviour
{
	public Image perkIcon;
	public TMPro.TextMeshProUGUI perkIncrease;

	public void Initialise(Card.InfoItem info, float increase)
	{
		if (info.Icon)
		{
			this.perkIcon.sprite = info.Icon;
		}
		else
		{
			this.perkIcon.gameObject.SetActive(false);
		}
		this.perkIncrease.text = string.Format("+{0}", increase.ToString());
	}
}
