using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row in the guild list (search results, guilds to join, invitations) with its join and deny
/// buttons.
/// </summary>
public class GuildButton : MonoBehaviour
{
    public Button button;
    public Button joinButton;
    public Button denyButton;
    public Text guildName;
    public TextMeshProUGUI memberCount;
    public TextMeshProUGUI minFameLevel;
    public GuildCrest crest;

    public Guild Guild
    {
        set
        {
            guildName.text = value.name;
            memberCount.text = string.Format("{0}/{1}", value.GetMemberCount(), SingletonConfig<GuildController>.Instance.maximumSize);
            minFameLevel.text = string.Format("{0}+", value.minFameLevel + 1);
            crest.Guild = value;
        }
    }
}
