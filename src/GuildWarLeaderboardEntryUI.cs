/*
 * Opens a guild standing popup for the tapped leaderboard row, passing the row's entry as the
 * opponent so the popup shows that guild's members.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

using static GuildWar;

public class GuildWarLeaderboardEntryUI : GuildWarTopGuild
{
    public TextMeshProUGUI scoreText;
    public TextMeshProUGUI winsLossesText;
    public GameObject guildStandingPrefab;

    /// <summary>
    /// Does nothing if the row has no entry or the controller returns no UI object.
    /// </summary>
    public void OnTapMember()
    {
        if (leaderboardEntry != null)
        {
            GameObject currentEventUI = SingletonConfig<GuildWarController>.Instance.InstantiateUI(this.guildStandingPrefab);
            if (currentEventUI)
            {
                var standingUI = currentEventUI.GetComponent<GuildWarGuildStanding>();
                standingUI.opponentGuild = leaderboardEntry;
                standingUI.Populate();
            }
        }
    }
}
