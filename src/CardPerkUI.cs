using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One perk icon on a card button: lit while the card holds the perk, with a particle effect the
/// button can show.
/// </summary>
public class CardPerkUI : MonoBehaviour
{
	public Image perkIcon;
	public ParticleSystem ps;
	public Color inactiveTint = new Color(0.35f, 0.35f, 0.35f, 1f);

	private bool perked;

	public bool IsPerked()
	{
		return perked;
	}

	public void SetPerkIconActive(bool active)
	{
		perked = active;
		perkIcon.color = active ? Color.white : inactiveTint;
	}
}
