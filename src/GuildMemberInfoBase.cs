/*
 * Shared display for a guild member row. Setting GuildMember fills the name, background colour,
 * stats, stars and rank title. Update keeps the stars and the title current as the member's
 * position changes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildMemberInfoBase : MonoBehaviour
{
	public Image bg;
    public Text playerName;
    public TextMeshProUGUI fameLevel;
    public TextMeshProUGUI trophies;
    public TextMeshProUGUI giftPoints;
    public TextMeshProUGUI rankTitle;
    public Image memberStars;

    public GuildInfoUI infoUI { get; set; }

	public Color playerColor;
	public Color otherColor;

	protected GuildMember guildMember;
	public virtual GuildMember GuildMember
    {
        get { return guildMember; }
        set
        {
            guildMember = value;
            if(guildMember != null)
			{
                playerName.text = guildMember.name;
                // The local player's own row uses playerColor and every other row uses otherColor.
                // Optional widgets are skipped when unassigned.
                if (bg) { bg.color = guildMember.playerId == Session.Instance.PlayerId ? playerColor : otherColor; }
                if (fameLevel) { fameLevel.text = string.Format("{0}", guildMember.fameLevel + 1); }
                if (trophies) { trophies.text = string.Format("{0}", guildMember.arenaScore); }
                if (giftPoints) { giftPoints.text = string.Format("{0}", guildMember.giftPoints); }
                // The memberStars array is indexed by the position's integer value, so it needs an
                // entry for every position in use.
                if (memberStars && GuildUI.Instance) { memberStars.sprite = SingletonConfig<GuildController>.Instance.memberStars[(int)guildMember.position]; }            
                if (rankTitle){rankTitle.text = Guild.GetRankName(value.position);}        
            }
        }
    }

    protected virtual void Update()
    {
        // Position is re-read each frame because the promote and demote callbacks change it in
        // place without reassigning GuildMember.
        if(guildMember != null)
		{
            if (memberStars && GuildUI.Instance) { memberStars.sprite = SingletonConfig<GuildController>.Instance.memberStars[(int)guildMember.position]; }
            if (rankTitle) { rankTitle.text = Guild.GetRankName(guildMember.position); }
        }
    }
}
