/*
 * Styles one arena leaderboard row. The row is highlighted when it belongs to the current player,
 * and an optional VIP timer object is shown on request.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Code to populate a leaderboard entry
/// </summary>
public class ArenaLeaderboardEntryUI : MonoBehaviour
{
    public TextMeshProUGUI playerRank;
    public Text playerName;
    public TextMeshProUGUI score;
    public Image bg;
    public Image rankChangeIcon;
    public Image rankIcon;
    public Image pointsIcon;
    public Color currentPlayerTextColor;
    public Color otherPlayerTextColor;
    [FormerlySerializedAs("premiumTime")] public GameObject vipTime;

    /// <summary>
    /// The background, rank icon and points icon appear only on the current player's row, and all
    /// three texts take the matching colour. The rank icon, points icon and VIP object are checked
    /// before use, so rows without them still work. The VIP object follows vip on its own, whether
    /// or not current is set.
    /// </summary>
    public void SetCurrentPlayer(bool current, bool vip = false)
    {
        bg.enabled = current;
        playerRank.color = (current ? currentPlayerTextColor : otherPlayerTextColor);
        playerName.color = (current ? currentPlayerTextColor : otherPlayerTextColor);
        score.color = (current ? currentPlayerTextColor : otherPlayerTextColor);

        if (rankIcon)
        {
            rankIcon.enabled = current;
        }

        if (pointsIcon)
        {
            pointsIcon.enabled = current;
        }

        if (vipTime)
        {
            vipTime.SetActive(vip);
        }
    }
}
