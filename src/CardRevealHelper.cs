/*
 * Handles taps on a card-opening screen: the object's own Button, added if absent, runs OnClickBG,
 * and each added item's button runs reveal on its first tap and details on later ones. Clear
 * strips every listener from those buttons and forgets them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Card opening taps: the first tap on an item reveals it, later ones show details; the background
/// runs OnClickBG.
/// </summary>
public class CardRevealHelper : MonoBehaviour
{
	public Action OnClickBG { get; set; }

	private List<Button> items = new List<Button>();

	void Awake()
	{
		Button background = GetComponent<Button>();
		if (background == null)
		{
			background = gameObject.AddComponent<Button>();
		}
		background.onClick.AddListener(() =>
		{
			if (OnClickBG != null)
			{
				OnClickBG();
			}
		});
	}

	public void AddItem(RectTransform item, Action reveal, Action details)
	{
		Button button = item.GetComponentInChildren<Button>();
		if (button == null)
		{
			button = item.gameObject.AddComponent<Button>();
		}
		// Captured by the listener, so each item keeps its own first-tap state.
		bool revealed = false;
		button.onClick.AddListener(() =>
		{
			if (revealed)
			{
				details();
			}
			else
			{
				revealed = true;
				reveal();
			}
		});
		items.Add(button);
	}

	public void Clear()
	{
		foreach (Button button in items)
		{
			// Skips buttons destroyed since they were added.
			if (button)
			{
				button.onClick.RemoveAllListeners();
			}
		}
		items.Clear();
	}
}
