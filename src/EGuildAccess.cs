/// <summary>
/// Who may join a guild: anyone, nobody, or invited players (requests allowed). Order matters to
/// GuildUI's stepping.
/// </summary>
public enum EGuildAccess
{
    Open,
    Closed,
    InviteOnly
}
