/*
 * Holds inspector references to an availability label, button and button text.
 */
using UnityEngine;
using UnityEngine.UI;

public class DuplicateAvailabilityTabUI: MonoBehaviour
{
	public GameObject AvailabilityText;
	public Button AvailabilityButton;
	public GameObject ButtonText;
}
