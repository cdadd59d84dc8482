/*
 * Logs the text of a TextMeshPro link when the pointer clicks on it. It hit-tests the click
 * position against the link regions of the text component on the same object.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class ClickableLink : MonoBehaviour, IPointerClickHandler {

    TextMeshProUGUI text;

    void Awake() {
        text = GetComponent<TextMeshProUGUI>();
    }

    public void OnPointerClick(PointerEventData eventData) {
        if (text) {
            // Returns -1 when no link lies under the click. The press camera maps the screen
            // position onto the text.
            int linkIndex = TMP_TextUtilities.FindIntersectingLink(text, eventData.position, eventData.pressEventCamera);

            if (linkIndex > -1) {
                TMP_LinkInfo linkInfo = text.textInfo.linkInfo[linkIndex];

                // Zero-length links are skipped so an empty link text is never logged.
                if (linkInfo.linkTextLength > 0) {
                    string linkText = linkInfo.GetLinkText();
                    Debug.Log("Clicked: " + linkText);
                }
            }
        }
    }
}
