/*
 * Manages a scrolling row of abilities: one call resets the scroll to its left edge, the other
 * refreshes the first AbilityUIElement under each direct child of content.
 */
using UnityEngine;
using UnityEngine.UI;

public class HeroAbilitiesContainer : MonoBehaviour
{
    public GameObject content;

    public ScrollRect scrollRect;

    public void ResetScrollbar()
    {
        scrollRect.horizontalNormalizedPosition = 0.0f;
    }

    public void Refresh()
    {
        foreach (var element in content.transform)
        {
            AbilityUIElement ability = ((Transform)element).GetComponentInChildren<AbilityUIElement>();
            if (ability)
            {
                ability.Refresh();
            }
        }
    }
}
