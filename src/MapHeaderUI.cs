using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The front end's top bar: store button, currency buttons and the player's fame badge.
/// </summary>
public class MapHeaderUI : Singleton<MapHeaderUI>
{
	public GameObject store;
	public List<Button> currencyButtons;
	public Image fameIcon;

	protected override bool Persistent { get { return false; } }
}
