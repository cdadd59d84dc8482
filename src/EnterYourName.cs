/*
 * Runs a name-entry dialog: OK is enabled only when the result text is not blank, Return presses
 * OK for single-line input, and Escape closes the dialog.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;


public class EnterYourName : MonoBehaviour
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI placeholder;
    public InputField inputField;
    public Button okButton;
    public Text result;

    void Update()
    {
        // The check reads the result Text rather than inputField.text, and whitespace-only input
        // counts as empty.
        okButton.interactable = result.text.Trim() != string.Empty;
        // A disabled OK button gets the desaturation material and the disabled text colour;
        // enabling it restores the default material and white text.
        okButton.GetComponent<Image>().material = okButton.interactable ? null : Globals.UIDesaturationMaterial;
        okButton.GetComponentInChildren<TextMeshProUGUI>().color = okButton.interactable ? Color.white : SingletonConfig<Globals>.Instance.disabledTextColor;

        if (okButton.interactable && inputField.lineType != InputField.LineType.MultiLineNewline && Input.GetKeyDown(KeyCode.Return))
        {
            // Sends a synthetic pointer click so the OK button's own click listeners run, as if it
            // had been clicked.
            PointerEventData ped = new PointerEventData(EventSystem.current);
            ExecuteEvents.Execute(okButton.gameObject, ped, ExecuteEvents.pointerClickHandler);
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Cancel();
        }
    }


    /// <summary>
    /// Destroys the whole dialog object, not just this component.
    /// </summary>
    public void Cancel()
    {
        Destroy(this.gameObject);
    }
}
