/// <summary>
/// A member's rank in a guild; a larger value is a lower rank (GuildController compares them), and
/// memberStars is indexed by it.
/// </summary>
public enum EGuildPosition
{
    Leader,
    CoLeader,
    Elder,
    Member
}
