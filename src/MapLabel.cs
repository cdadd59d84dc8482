/*
 * Drives a map label's look: locking swaps which of two backgrounds is shown, and an alert badge
 * is created once under a marker transform.
 */
using UnityEngine;
using UnityEngine.UI;

public class MapLabel : MonoBehaviour
{
	public Image BG;
	public Image LockBG;
	public Transform alertBadgePosition;
	public GameObject alertBadgePrefab;

	public bool Locked
	{
	   set {  
        BG.gameObject.SetActive(!value);
        LockBG.gameObject.SetActive(value);
      }
	}

  public Color BGColor
  {
    set { BG.color = value; }
  }

  public void ShowAlertBadge(bool show)
  {
    // Only create one instance of badge
    if(alertBadgePosition.childCount == 0 && show)
    {
      GameObject badgeInstance = Instantiate<GameObject>(alertBadgePrefab);
      badgeInstance.transform.SetParent(alertBadgePosition, false);
      badgeInstance.transform.localPosition = Vector3.zero;
    }
    else if(alertBadgePosition.childCount > 0)
    {
      // Any existing child is treated as the badge, and hiding never destroys it, so later calls
      // reuse the same instance.
      alertBadgePosition.GetChild(0).gameObject.SetActive(show);
    }
  }
}
