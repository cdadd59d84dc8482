using UnityEngine;

/// <summary>
/// Slot in the card collection view; each highlight is toggled independently and more than one can
/// be on at once.
/// </summary>
public class CardCollectionEntryUI : MonoBehaviour
{
    public Transform cardPosition;       //where to put the card.

    public GameObject highlight;         //an object that can be shown to highlight this entry

    public GameObject fusionHighlight;   //an object that can be shown to highlight this entry as being fusion capable

    public GameObject perksMaxed;        //an object that can be shown to highlight this entry's card as having max level perks.

    public void EnableHighlight(bool enable)
    {
        highlight.SetActive(enable);
    }

    public void EnableFusionHighlight(bool enable)
    {
        fusionHighlight.SetActive(enable);
    }

    public void EnablePerksMaxed(bool enable)
    {
        perksMaxed.SetActive(enable);
    }
}
