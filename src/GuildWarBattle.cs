/// <summary>
/// One battle of a guild war: who attacked whom, who won, and the event brag it completed, if any.
/// </summary>
public class GuildWarBattle
{
    /// <summary>
    /// One player of the battle and whether that player won.
    /// </summary>
    public class Side
    {
        public string playerId;
        public bool winner;
    }

    public Side initiator;
    public Side opponent;
    public string completedBragId;
    public long endOfBattleTimestamp;
}
