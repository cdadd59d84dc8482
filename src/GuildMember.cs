/// <summary>
/// One member of a guild as the server sends it (members lists, v1/guild/getmembers).
/// </summary>
public class GuildMember
{
    public string playerId;
    public string name;
    public EGuildPosition position = EGuildPosition.Member;
    public int fameLevel;
    public int arenaScore;
    public int giftPoints;
    public string language;
}
