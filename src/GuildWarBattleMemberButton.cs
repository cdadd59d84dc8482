using TMPro;

/// <summary>
/// A guild war member row: the member with their war score.
/// </summary>
public class GuildWarBattleMemberButton : GuildMemberInfoBase
{
    public TextMeshProUGUI scoreText;
    public TextMeshProUGUI winsLossesText;

    public virtual void SetUpScores(GuildWar.GuildWarGuildMemberScore score)
    {
        scoreText.text = string.Format("{0}", score.score);
        winsLossesText.text = string.Format("{0}/{1}", score.wins, score.losses);
    }
}
