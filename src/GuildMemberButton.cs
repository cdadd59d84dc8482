using UnityEngine;
using UnityEngine.UI;

public class GuildMemberButton : GuildMemberInfoBase
{
    public Button button;
    public GameObject editIcon;

    public void OnTapMember()
    {
        if(this.GuildMember != null && infoUI && infoUI.Guild != null)
        {
            infoUI.EditMember(GuildMember);
        }
    }

    // Says can't interact with the button if the edit icon is not supposed to show (grey, don't activate the button click)
    // Need to use LateUpdate so the navigation on the ui doesn't get broken
    void LateUpdate()
    {
        bool setToInteractable = false;
        // Editable only when the viewer may edit this member and it is not the viewer's own row;
        // the edit icon follows the same rule.
        if(this.GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember) && this.GuildMember.playerId != Session.Instance.PlayerId)
        {
            setToInteractable = true;
        }
        this.button.interactable = setToInteractable;
        editIcon.SetActive(setToInteractable);
    }
}
