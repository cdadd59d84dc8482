/*
 * Draws one arena leaderboard row. ArenaLeaderboardUI fills its text fields and then calls
 * SetCurrentPlayer and SetBGColour. The current player's row gets a highlight and its own text
 * colour, and rows alternate background colours. When the entry has a season title, a badge
 * appears, and tapping the row shows that title in a message box.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


public class ArenaLeaderboardEntryUINew : MonoBehaviour
{
    public Button button;
    public Image bg;
    public TextMeshProUGUI playerRank;
    public Text playerName;
    public TextMeshProUGUI score;
    public Color currentPlayerTextColor;
    public Color otherPlayerTextColor;
    public Image titleBadge;
    public GameObject highlight;

    public Color oddRowsColor;
    public Color evenRowsColor;

    private ArenaSeasonTitle seasonTitle;

    void Start()
    {

        // The listener is added only when a button is assigned, and old listeners are cleared
        // first so repeated Starts don't stack handlers.
        if (button != null) {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => {
                ShowPlayerTitle();
            }); 
        }
    }

    public void SetCurrentPlayer(bool current, ArenaSeasonTitle title)
    {
        highlight.SetActive(current);
        playerRank.color = current ? currentPlayerTextColor : otherPlayerTextColor;
        playerName.color = current ? currentPlayerTextColor : otherPlayerTextColor;
        score.color = current ? currentPlayerTextColor : otherPlayerTextColor;
        // The badge is set only when both the badge image and a title exist. Otherwise seasonTitle
        // stays null and ShowPlayerTitle does nothing.
        if (titleBadge && title != null) {
            seasonTitle = title;
            titleBadge.gameObject.SetActive(true);
            titleBadge.sprite = title.badgeSmall;
        }
    }

    public void SetBGColour(bool even) {
        bg.color = even ? evenRowsColor : oddRowsColor;
    }

    public void ShowPlayerTitle() {
        if (seasonTitle != null) {
            // The localised label comes first, followed by the title wrapped in a rich-text colour
            // tag.
            var message = string.Format("{0} <color=#E8EC9E>{1}</color>", "ARENA_SEASON_TITLE".Localise(), seasonTitle.GetTitle());
            var messageBox = Singleton<MessageBoxManager>.Instance.Enqueue(message, true, new System.Collections.Generic.List<MessageBox.ButtonData>{
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            }, null, null, null);
        }
    }
}
