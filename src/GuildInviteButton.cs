/*
 * Shows a candidate player's name, fame level and trophies next to an invite button. Setting
 * Player fills the labels, and Start and every Update recheck against the GuildController
 * singleton whether the button should be visible.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildInviteButton : MonoBehaviour
{
    public Text playerName;
    public TextMeshProUGUI fameLevel;
    public TextMeshProUGUI trophies;
    public Button inviteButton;
    
    private PlayerInfo player;
    public PlayerInfo Player
    {
        get { return player; }
        set
        {
            player = value;
            playerName.text = player.name;
            // A stored fame level of 0 displays as 1. Optional labels that are not assigned are
            // skipped.
            if (fameLevel) { fameLevel.text = string.Format("{0}", player.fameLevel + 1); }
            if (trophies) { trophies.text = string.Format("{0}", player.arenaScore); }
        }
    }

    void Start()
    {
        UpdateButtonActivation();
    }

    void Update()
    {
        UpdateButtonActivation();
    }

    private void UpdateButtonActivation()
    {
        // With no guild or no player, the button keeps its last state. Otherwise it hides when the
        // player's fame is below the guild minimum, when the guild is full (50 members against a
        // maximumSize of 50 counts as full), or when the local player has no invite rights.
        if (SingletonConfig<GuildController>.Instance.PlayerGuild != null && player != null)
        {
            // is the player not elligible? is the guild full? did i not have permissions to send a message? hide the button
            if(player.fameLevel < SingletonConfig<GuildController>.Instance.PlayerGuild.minFameLevel
				|| SingletonConfig<GuildController>.Instance.PlayerGuild.GetMemberCount() >= SingletonConfig<GuildController>.Instance.maximumSize
				|| !SingletonConfig<GuildController>.Instance.PlayerGuild.CanInvite(Session.Instance.PlayerId))
            {
                inviteButton.gameObject.SetActive(false);
            }
            else
            {
                inviteButton.gameObject.SetActive(true);
            }
        }
    }
}
