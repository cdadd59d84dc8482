/*
 * Shows a floor's room markers, splitting them over a primary and an optional secondary set of
 * displays, and writes a localised current-over-total title. Each shown marker is told whether it
 * is completed and whether it is selected.
 */
using TMPro;
using UnityEngine;

public class GauntletFloorRoomsDisplay : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI titleText;

    [SerializeField]
    private GauntletRoomDisplay[] roomDisplays;

    [SerializeField]
    private GauntletRoomDisplay[] secondaryRoomDisplays;

    [SerializeField]
    private GameObject secondaryRoomDisplaysContainer;

    public GauntletFloorRoomsDisplay()
    {

    }

    public void DisplayGauntletFloor( int numRooms, int completedIdx, int selectedIdx )
    {
        bool twoRows = secondaryRoomDisplaysContainer != null && secondaryRoomDisplays != null && secondaryRoomDisplays.Length > 0;
        for (int i = 0; i < roomDisplays.Length; i++)
        {
            // With two rows and 4 rooms, the primary row keeps rooms 0 and 1; with more rooms it
            // keeps 0 to 2; the secondary displays take the rest.
            if (i >= numRooms || (twoRows && ((i == 2 && numRooms == 4) || i > 2 ) ) )
            {
                roomDisplays[i].gameObject.SetActive(false);
            }
            else
            {
                roomDisplays[i].gameObject.SetActive(true);
                roomDisplays[i].UpdateDisplay(i <= completedIdx, i == selectedIdx);
            }
        }

        if (twoRows)
        {
            secondaryRoomDisplaysContainer.SetActive(numRooms >= 4);
            for (int i = 0; i < secondaryRoomDisplays.Length; i++)
            {
                // Continues where the primary row stopped: with 4 rooms secondary display 0 shows
                // room 2, otherwise room 3. These markers are updated even while the container is
                // hidden.
                int idx = numRooms == 4 ? i + 2 : i + 3 ;
                secondaryRoomDisplays[i].UpdateDisplay(idx <= completedIdx, idx == selectedIdx);
            }
        }

        // selectedIdx 1 with 5 rooms puts "2/5" into the format.
        titleText.text = string.Format(StringExtension.Localise("GAUNTLET_MILESTONE_TITLE"), ((selectedIdx + 1).ToString() + "/" + numRooms.ToString()));
    }
}
