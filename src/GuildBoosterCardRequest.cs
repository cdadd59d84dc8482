using System.Collections.Generic;

/// <summary>
/// A member's request for booster cards of one element, with the donations received so far.
/// </summary>
public class GuildBoosterCardRequest
{
    public string id;
    public string playerId;
    public Card.ECardElement element;
    public long chatTimeStamp;
    public List<GuildBoosterCardDonation> donations = new List<GuildBoosterCardDonation>();
}
