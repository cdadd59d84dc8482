/// <summary>
/// A player's request to join a guild, shown in the guild chat until accepted or denied.
/// </summary>
public class GuildJoinRequest
{
    public string playerId;
    public string playerName;
    public long chatTimeStamp;
}
