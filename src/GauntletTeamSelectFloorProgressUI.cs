using UnityEngine;
using TMPro;

/// <summary>
/// Handles the team select floor progression UI. Displays which floor the player has reached.
/// </summary>
public class GauntletTeamSelectFloorProgressUI : MonoBehaviour
{
	[SerializeField] private TextMeshProUGUI floorProgessText;

	public void setFloorProgress(int numRooms, int currentRoom)
	{
		// Reuses the milestone title format, filling its slot with "current/total", where current
		// is zero-based so room 0 of 5 reads "1/5".
		floorProgessText.text = string.Format(StringExtension.Localise("GAUNTLET_MILESTONE_TITLE"), (currentRoom+1).ToString() + "/" + numRooms.ToString());
	}
}
