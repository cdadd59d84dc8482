/*
 * Lets a card button accept a drop from another card button and swaps the two buttons' cards. The
 * pointer enter and exit handlers are implemented but do nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class DropMe : MonoBehaviour, IDropHandler, IPointerEnterHandler, IPointerExitHandler
{
    #region IDropHandler implementation
    public void OnDrop(PointerEventData data)
    {
        if (data.pointerDrag != null && data.pointerDrag.GetComponent<CardButtonNew>() != null)
        {
            // This card is saved before the dragged button is overwritten; without it, both
            // buttons would end up with this button's card. This object must also carry a
            // CardButtonNew, or the next line throws.
            Card previous_card = data.pointerDrag.GetComponent<CardButtonNew>().Card;

            data.pointerDrag.GetComponent<CardButtonNew>().SetCard(GetComponent<CardButtonNew>().Card);
            GetComponent<CardButtonNew>().SetCard(previous_card);
        }
    }
    #endregion

    #region IPointerEnterHandler implementation

    public void OnPointerEnter(PointerEventData data)
    {
    }

    #endregion

    #region IPointerExitHandler implementation

    public void OnPointerExit(PointerEventData data)
    {
    }

    #endregion

}
