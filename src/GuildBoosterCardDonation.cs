/// <summary>
/// One booster card given to a guild member's request; collected once the requester has received
/// it.
/// </summary>
public class GuildBoosterCardDonation
{
    public string playerId;
    public string boosterId;
    public bool collected;

    public GuildBoosterCardDonation(string playerId, string boosterId)
    {
        this.playerId = playerId;
        this.boosterId = boosterId;
    }
}
