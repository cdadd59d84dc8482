/*
 * Mirrors the battle crescendo state each frame while a round is playing and no InfoBoxUI is open.
 * It shows how many turns remain until the next damage increase and what that value will be, and
 * it shows the current damage bonus on Game.Instance.BattleCrescendoUI. currentPercentage keeps
 * the last announced value, so the limit-break announcement fires once per change.
 */
using UnityEngine;
using TMPro;

public class BattleCrescendoUI : MonoBehaviour
{
    public TextMeshProUGUI Text;
	public GameObject TurnsContainer;
	public TextMeshProUGUI TurnsText;
    public Transform NotifierPosition;
    
    private float currentPercentage;

    void Update()
    {
        if (Game.Instance && Game.Instance.GameManager.IsPlayingRound() && InfoBoxUI.Instance == null)
        {
			int remaining_turns = SingletonConfig<BattleCrescendoManager>.Instance.GetRemainingTurnsUntilPercentageChange ();
			float next_percentage_value = SingletonConfig<BattleCrescendoManager>.Instance.GetNextPercentageValue ();

			// Both values must be positive; for example, 0 remaining turns hides the countdown.
			if (remaining_turns > 0 && next_percentage_value > 0) 
			{
				if (TurnsContainer.activeInHierarchy == false) 
				{
					TurnsContainer.SetActive (true); 
				}

				TurnsText.text = string.Format(StringExtension.Localise("BATTLE_CRESCENDO_TURNS_REMAINING"), next_percentage_value, remaining_turns);

			} 
			else if(TurnsContainer.activeInHierarchy)
			{
				TurnsContainer.SetActive (false); 
			}

			float percentage = SingletonConfig<BattleCrescendoManager>.Instance.GetCurrentPercentageValue();

			if (percentage > 0)
			{
				// currentPercentage starts at 0, so the first positive value is announced. Because
				// a drop to 0 does not reset it, going back to that same value later is not
				// announced again.
				if (currentPercentage != percentage)
				{
					currentPercentage = percentage;
					Game.Instance.LimitBreakAnnounce.Show(StringExtension.Localise("BATTLE_CRESCENDO_ABILITY"), string.Format(StringExtension.Localise("BATTLE_CRESCENDO_DAMAGE_INCREASED"), percentage));
				}

				// The active check avoids calling SetActive every frame.
				if (Game.Instance.BattleCrescendoUI.activeInHierarchy == false)
				{
					Game.Instance.BattleCrescendoUI.SetActive(true);
				}

				Text.text = string.Format(StringExtension.Localise("BATTLE_CRESCENDO_BONUS"), percentage);
			}
			else if(Game.Instance.BattleCrescendoUI.activeInHierarchy)
			{
				Game.Instance.BattleCrescendoUI.SetActive(false);
			}
		}
    }
}
