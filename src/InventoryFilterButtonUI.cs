/*
 * Inventory filter button that holds its filter value and switches between a selected image and an
 * unselected image.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class InventoryFilterButtonUI : MonoBehaviour
{
    public TextMeshProUGUI title;

    public InventoryUI.EFilter filter { get; set; }

    public GameObject selectedImg;
    public GameObject unselectedImg;

    public Button button;

    /// <summary>
    /// Keeps exactly one of the two images active.
    /// </summary>
    public void SetSelected(bool selected)
    {
        selectedImg.SetActive(selected);
        unselectedImg.SetActive(!selected);
    }
}
