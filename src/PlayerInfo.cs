/// <summary>
/// A player found by the invite search (v1/guild/getinvitableplayers).
/// </summary>
public class PlayerInfo
{
    public string playerId;
    public string name;
    public int fameLevel;
    public int arenaScore;
}
