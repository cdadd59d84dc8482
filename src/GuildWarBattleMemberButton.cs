using TMPro;
using UnityEngine.UI;

// A guild war opponent row: the member with their war score; tapping it opens team selection for a war battle.
public class GuildWarBattleMemberButton : GuildMemberInfoBase
{
    public Button button;
    public TextMeshProUGUI scoreText;
    public TextMeshProUGUI winsLossesText;

    public virtual void SetUpScores(GuildWar.GuildWarGuildMemberScore score)
    {
        scoreText.text = string.Format("{0}", score.score);
        winsLossesText.text = string.Format("{0}/{1}", score.wins, score.losses);
    }

    public void OnTapMember()
    {
        if (GuildMember != null)
        {
            SingletonConfig<GuildController>.Instance.OpenDuelTeamSelection(GuildMember, DungeonFlow.EGameMode.GuildWarBattle);
        }
    }
}
