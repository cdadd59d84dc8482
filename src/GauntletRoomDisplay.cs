/*
 * Shows or hides a room's completed tick and selection highlight directly from the two flags
 * passed to UpdateDisplay.
 */
using UnityEngine;

using UnityEngine.UI;

public class GauntletRoomDisplay : MonoBehaviour {
    [SerializeField]
    private Image tickSprite;

    [SerializeField]
    private Image selectedSprite;

    public void UpdateDisplay(bool isCompleted, bool isSelected) {
        tickSprite.gameObject.SetActive(isCompleted);
        selectedSprite.gameObject.SetActive(isSelected);
    }
}
