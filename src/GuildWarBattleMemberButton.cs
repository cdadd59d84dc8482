using TMPro;
using UnityEngine.UI;

/// <summary>
/// A guild war member row: the member with their war score; tapping it picks them to attack.
/// </summary>
public class GuildWarBattleMemberButton : GuildMemberInfoBase
{
    public TextMeshProUGUI scoreText;
    public TextMeshProUGUI winsLossesText;
    public Button button;

    public virtual void SetUpScores(GuildWar.GuildWarGuildMemberScore score)
    {
        scoreText.text = string.Format("{0}", score.score);
        winsLossesText.text = string.Format("{0}/{1}", score.wins, score.losses);
    }

    /// <summary>
    /// Opens the team selection against this member of the opposing guild, as a guild war battle.
    /// </summary>
    public void OnTapMember()
    {
        if (GuildMember != null)
        {
            SingletonConfig<GuildController>.Instance.OpenDuelTeamSelection(GuildMember, DungeonFlow.EGameMode.GuildWarBattle);
        }
    }
}
