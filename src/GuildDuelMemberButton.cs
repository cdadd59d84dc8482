/*
 * A guild member list entry that, when tapped, opens duel team selection against that member in
 * GuildDuel mode.
 */
using UnityEngine.UI;

public class GuildDuelMemberButton : GuildMemberInfoBase
{
    public Button button;

    public void OnTapMember()
    {
        if (GuildMember != null)
        {
            SingletonConfig<GuildController>.Instance.OpenDuelTeamSelection(GuildMember, DungeonFlow.EGameMode.GuildDuel);
        }
    }
}
