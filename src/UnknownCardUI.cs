using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Face-down reward card: only its rarity is known and shown.
/// </summary>
public class UnknownCardUI : MonoBehaviour
{
	public Image rarityIcon;

	private Card.ECardRarity rarity;

	public Card.ECardRarity Rarity
	{
		get { return rarity; }
		set
		{
			rarity = value;
			rarityIcon.sprite = SingletonConfig<CardManager>.Instance.rarityIcons[(int)value];
		}
	}
}
