using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The hero lent by a guildmate, shown beside the war battle team with the button that takes it
/// along.
/// </summary>
public class DonatedArchetypeUI : MonoBehaviour
{
    public NewHeroTeamItem teamItem;
    public TextMeshProUGUI donor;
    public Button button;
}
