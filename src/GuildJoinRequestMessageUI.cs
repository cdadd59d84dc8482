/*
 * Displays one incoming request to join the local player's guild, with accept and deny buttons.
 * Setting Request fills the localised text and wires both buttons to GuildController. The callback
 * passed to GuildController deletes the request and destroys this row. Every Update shows the
 * buttons only to players allowed to invite.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuildJoinRequestMessageUI : MonoBehaviour
{
    public Text text;
    public Button acceptButton;
    public Button denyButton;
    
    private GuildController.ChatItemJoinRequest request;
    public GuildController.ChatItemJoinRequest Request
    {
        get { return request; }
        set
        {
            request = value;
            text.text = string.Format(StringExtension.Localise("GUILD_SOCIAL_MESSAGES_INCOMING_REQUEST_TO_JOIN"), request.Request.playerName);
            // Listeners are cleared first so that reassigning Request does not stack handlers,
            // which would send the accept or deny call more than once per click.
            acceptButton.onClick.RemoveAllListeners();
            acceptButton.onClick.AddListener (delegate{
                SingletonConfig<GuildController>.Instance.AcceptJoinRequest(SingletonConfig<GuildController>.Instance.PlayerGuild, request.Request, delegate {
                    SingletonConfig<GuildController>.Instance.DeleteJoinRequest(request.Request);
                    Destroy(gameObject);
                });
            });
            denyButton.onClick.RemoveAllListeners();
            denyButton.onClick.AddListener (delegate { 
                SingletonConfig<GuildController>.Instance.DenyJoinRequest(SingletonConfig<GuildController>.Instance.PlayerGuild, request.Request, delegate{
                    SingletonConfig<GuildController>.Instance.DeleteJoinRequest(request.Request);
                    Destroy(gameObject);
                });
            });
            // Run at once so the buttons are correct before the first Update.
            UpdateButtonActivation();        
        }
    }

    void Update()
    {
        UpdateButtonActivation();
    }

    private void UpdateButtonActivation()
    {
        // Unlike the invite button, a missing guild hides both buttons rather than leaving them as
        // they were.
        bool setActive = false;
        if (SingletonConfig<GuildController>.Instance.PlayerGuild != null 
            && SingletonConfig<GuildController>.Instance.PlayerGuild.CanInvite(Session.Instance.PlayerId))
        {
            setActive = true;
        }

        // deactivate the buttons if i dont have permissions
        acceptButton.gameObject.SetActive(setActive);
        denyButton.gameObject.SetActive(setActive);
    }
}
