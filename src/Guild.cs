using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A guild as the server sends it: editable settings, crest, members with their ranks and gift
/// points, open requests.
/// </summary>
public class Guild
{
    public string id;
    public string name;
    public string motto = string.Empty;
    public int crestBG;
    public int crestBGColor;
    public int crestIcon;
    public string language;
    public int minFameLevel;
    public EGuildAccess accessType;
    public List<GuildMember> members = new List<GuildMember>();
    public List<GuildBoosterCardRequest> boosterCardRequests = new List<GuildBoosterCardRequest>();
    public List<GuildJoinRequest> joinRequests = new List<GuildJoinRequest>();

    public Guild()
    {
    }

    public Guild(string name)
    {
        this.name = name;
    }

    public static string GetRankName(EGuildPosition position)
    {
        return ("GUILD_RANK_" + position.ToString().ToUpper()).Localise();
    }

    public GuildMember GetMember(string player_id)
    {
        return members.Find(x => x.playerId == player_id);
    }

    public bool IsGuildMember(string player_id)
    {
        return GetMember(player_id) != null;
    }

    public int GetMemberCount()
    {
        return members.Count;
    }

    public void AddMember(EGuildPosition position, string player_id, Player player)
    {
        members.Add(new GuildMember { playerId = player_id, name = player.PlayerName, fameLevel = player.FameLevel, position = position });
    }

    public void RemoveMember(GuildMember member)
    {
        members.Remove(member);
    }

    public void SetMembers(List<GuildMember> new_members)
    {
        members = new_members ?? new List<GuildMember>();
        SortMembers();
    }

    /// <summary>
    /// Highest rank first; members of one rank keep their order.
    /// </summary>
    public void SortMembers()
    {
        members = members.OrderBy(x => x.position).ToList();
    }

    public void SetPosition(string player_id, EGuildPosition position)
    {
        GuildMember member = GetMember(player_id);
        if (member != null)
        {
            member.position = position;
        }
    }

    /// <summary>
    /// Leaders and co-leaders may invite and answer join requests; no caller gives elders this
    /// right.
    /// </summary>
    public bool CanInvite(string player_id)
    {
        GuildMember member = GetMember(player_id);
        return member != null && member.position <= EGuildPosition.CoLeader;
    }

    /// <summary>
    /// Leaders and co-leaders may change the guild's settings.
    /// </summary>
    public bool CanEdit(string player_id)
    {
        GuildMember member = GetMember(player_id);
        return member != null && member.position <= EGuildPosition.CoLeader;
    }

    /// <summary>
    /// A leader or co-leader may manage members ranked below them.
    /// </summary>
    public bool CanEdit(string player_id, string other_id)
    {
        GuildMember other = GetMember(other_id);
        return player_id != other_id && other != null && CanEdit(player_id) && GetMember(player_id).position < other.position;
    }

    public bool CanMessageAll(string player_id)
    {
        return CanEdit(player_id);
    }

    public int GetGiftPoints(string player_id)
    {
        GuildMember member = GetMember(player_id);
        return member != null ? member.giftPoints : 0;
    }

    public void SetGiftPoints(string player_id, int points)
    {
        GuildMember member = GetMember(player_id);
        if (member != null)
        {
            member.giftPoints = points;
        }
    }

    public void AddGiftPoints(string player_id, int points)
    {
        SetGiftPoints(player_id, GetGiftPoints(player_id) + points);
    }

    public string PlayerIdToName(string player_id)
    {
        GuildMember member = GetMember(player_id);
        return member != null ? member.name : "???";
    }

    /// <summary>
    /// Copies the settings a leader can edit (Manage screen), so an unsaved edit can be undone.
    /// </summary>
    public void CopyEditableData(Guild other)
    {
        motto = other.motto;
        crestBG = other.crestBG;
        crestBGColor = other.crestBGColor;
        crestIcon = other.crestIcon;
        language = other.language;
        minFameLevel = other.minFameLevel;
        accessType = other.accessType;
    }
}
