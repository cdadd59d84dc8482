/*
 * Shows a campaign map location's title, lock icon and star count. The lock state passed to Init
 * or SetLocked is stored and SetStars reads it, so the lock state must be set before the stars.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CampaignMapLocationLabel : MonoBehaviour
{
    public TextMeshProUGUI locationTitle;
    public GameObject lockIcon;
    public GameObject starsGroup;
    public TextMeshProUGUI starsAmount;
    public Color completeColor;
    public Color incompleteColor;
    public Color notEnoughStarsColor;

    private LocationBase.ELockState LockState;

    public void Init(string title, LocationBase.ELockState lockState)
    {
        locationTitle.text = title;

        SetLocked(lockState);
    }

    public void SetLocked(LocationBase.ELockState lockState)
    {
        this.LockState = lockState;
        // The lock icon shows in every state but Unlocked; the stars show when unlocked or locked
        // by stars.
        lockIcon.SetActive(lockState != LocationBase.ELockState.Unlocked);
        starsGroup.SetActive(lockState == LocationBase.ELockState.Unlocked || lockState == LocationBase.ELockState.LockedByStars);
    }

    public void SetStars(int num, int total)
    {
        // When locked by stars, only the player's count is shown, in notEnoughStarsColor.
        // Otherwise "num/total" is shown and coloured complete once num reaches total, so 7 of 9
        // gives "7/9" in incompleteColor.
        if(LockState == LocationBase.ELockState.LockedByStars)
        {
            starsAmount.color = notEnoughStarsColor;
            starsAmount.text = string.Format("{0}",num);
        }
        else
        {
            starsAmount.color = ((num >= total) ? completeColor : incompleteColor);
            starsAmount.text = string.Format("{0}/{1}", num, total);
        }
    }

    public void HideStars()
    {
        starsGroup.SetActive(false);
    }
}
