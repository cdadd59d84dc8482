/*
 * Adds the member's total spin count to the base member button's score display.
 */
using UnityEngine;
using UnityEngine.UI;

using static GuildWar;
using TMPro;

public class GuildWarMemberButton : GuildWarBattleMemberButton
{
    public TextMeshProUGUI spinsText;
    public override void SetUpScores(GuildWarGuildMemberScore score)
    {
        base.SetUpScores(score);

        spinsText.text = string.Format("{0}", score.totalSpins);
    }
}
