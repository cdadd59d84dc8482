/*
 * Holds the connecting indicator's parts and shows exactly one of its full dialog or its small
 * spinner.
 */
using UnityEngine;
using UnityEngine.UI;

public class ConnectingWidget : MonoBehaviour {

    public GameObject dialog;
    public GameObject subtleSpinner;
    public Image progress;
    public Text text;
    public Text sizeText;

    public void SetSubtleMode(bool subtle)
    {
        dialog.SetActive(!subtle);
        subtleSpinner.SetActive(subtle);
    }
}
