/*
 * Fills one guild row of the war leaderboard when LeaderboardEntry is set: rank, name, crest and a
 * background colour that marks the player's own guild.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class GuildWarTopGuild : MonoBehaviour {

	public TextMeshProUGUI guildRank;
	public Text guildName;
	public GuildCrest crest;
	public Image bg;

	public Color myGuildColor;
	public Color otherColor;

	protected GuildWarController.LeaderboardEntry leaderboardEntry;
	public GuildWarController.LeaderboardEntry LeaderboardEntry
	{
		get
		{
			return leaderboardEntry;
		}
		set
		{
			leaderboardEntry = value;
			// A null entry is stored but leaves the current display unchanged.
			if (leaderboardEntry != null)
			{
				// Rank is zero-based, so rank 0 shows as "#1".
				guildRank.text = string.Format("#{0}", leaderboardEntry.rank + 1);
				guildName.text = leaderboardEntry.name;
                
                if (bg)
                {
                    // The guild tied to the war event takes precedence over the player's current
                    // guild. With neither, the row uses otherColor.
                    if (!string.IsNullOrEmpty(Session.Instance.Player.GuildForWarEvent))
                    {
                        bg.color = leaderboardEntry.id == Session.Instance.Player.GuildForWarEvent ? myGuildColor : otherColor;
                    }
                    else if (SingletonConfig<GuildController>.Instance.PlayerGuild != null)
                    {
                        bg.color = leaderboardEntry.id == SingletonConfig<GuildController>.Instance.PlayerGuild.id ? myGuildColor : otherColor;
                    }
                    else
                    {
                        bg.color = otherColor;
                    }
                }

				crest.Set(leaderboardEntry.crest_bg, leaderboardEntry.crest_bgBorder, leaderboardEntry.crest_icon);
			}
		}
	}
}
