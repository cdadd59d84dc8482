using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// One war between guilds inside a guild war event, as the server sends it (v1/guildwars/get
/// "currentWar").
/// </summary>
public class GuildWar
{
    /// <summary>
    /// One member's standing in the war: score, wins and losses, and spins.
    /// </summary>
    public class GuildWarGuildMemberScore
    {
        public int score;
        public int wins;
        public int losses;
        public int defensiveWins;
        public int numSpinsRemaining;
        public int totalSpins;

        public GuildWarGuildMemberScore()
        {
        }

        public GuildWarGuildMemberScore(GuildWarController.GuildRankingEntry entry)
        {
            score = entry.score;
            wins = entry.wins;
            losses = entry.losses;
            defensiveWins = entry.defensiveWins;
            numSpinsRemaining = entry.remainingSpins;
            totalSpins = entry.totalSpins;
        }
    }

    /// <summary>
    /// A guild taking part; guild and scores are filled in by GuildWarController from the pull.
    /// </summary>
    public class GuildWarParticipant
    {
        public string guildId;
        public int score;
        public int rank;
        [JsonIgnore]
        public Guild guild;
        [JsonIgnore]
        public Dictionary<string, GuildWarGuildMemberScore> scores = new Dictionary<string, GuildWarGuildMemberScore>();

        /// <summary>
        /// The members' battle points, before the guild's win bonus.
        /// </summary>
        public int GetTotalBattleScore()
        {
            return scores.Values.Sum(x => x.score);
        }
    }

    /// <summary>
    /// A member's request for a hero from a guildmate; donorId and archetypeId are set once someone
    /// donates.
    /// </summary>
    public class GuildWarArchetypeRequest
    {
        public string requesterId;
        public string guildId;
        public string donorId;
        public string archetypeId;
        public long timeStamp;
        public bool used;
    }

    public string id;
    public long startTime;
    public long endTime;
    [JsonProperty("ended")]
    public bool Ended { get; set; }
    public List<GuildWarParticipant> participants = new List<GuildWarParticipant>();
    public List<GuildWarBattle> battles = new List<GuildWarBattle>();

    /// <summary>
    /// The higher score wins; on a draw the first participant is taken as winner.
    /// </summary>
    public GuildWarParticipant Winner
    {
        get { return participants.Count > 1 && participants[1].score > participants[0].score ? participants[1] : participants[0]; }
    }

    public GuildWarParticipant Loser
    {
        get { return participants.Find(x => x != Winner); }
    }

    public GuildWarParticipant GetOpponentParticipant(Guild guild)
    {
        return guild == null ? null : participants.Find(x => x.guildId != guild.id);
    }

    public Guild GetOpponent(Guild guild)
    {
        GuildWarParticipant participant = GetOpponentParticipant(guild);
        return participant != null ? participant.guild : null;
    }
}
