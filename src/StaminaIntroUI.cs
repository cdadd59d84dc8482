/*
 * Refreshes staminaText every frame with the player's current and maximum stamina, formatted
 * through the localised "{0}/{1}" pattern.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StaminaIntroUI : MonoBehaviour
{
	public TextMeshProUGUI staminaText;

	public Button staminaButton;

	private void Update()
	{
		staminaText.text = string.Format(Singleton<LocalisationManager>.Instance.GetLocalisedText("{0}/{1}"), Singleton<Session>.Instance.Player.Stamina, Singleton<Session>.Instance.Player.MaxStamina);
	}
}
