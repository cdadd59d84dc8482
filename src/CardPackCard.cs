/*
 * Holds inspector references for a pack card's class title, header image, details button and card
 * position, with header sprites listed per Archetype.Class; its Start and Update do nothing.
 */
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;
using UnityEngine.UI;

[AdvancedInspector(InspectDefaultItems = true)]
public class CardPackCard : MonoBehaviour {
	public TMPro.TextMeshProUGUI ClassTitle;
	public Image Header;
	public Button DetailsButton;
	public TMPro.TextMeshProUGUI DetailsButtonText;

	public GameObject CardPos;

	[Collection(typeof(Archetype.Class))] public List<Sprite> HeaderImages;

	void Start () {

	}

	void Update () {

	}
}
