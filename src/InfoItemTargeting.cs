/*
 * Targeting info item whose defender label cycles through a list of strings, moving to the next
 * one every DefenderTextTime seconds while the list has entries.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using TMPro;

public class InfoItemTargeting : InfoItemBase
{
	public TextMeshProUGUI AttackerText;
	public TextMeshProUGUI DefenderText;
	public TextMeshProUGUI WeaknessAndResistanceText;
	public List<string> DefenderTexts;
	public float DefenderTextTime = 3f;
	private int CurrDefenderText;
	private float CurrDefenderTextTime;

	void Update()
	{
		if(DefenderTexts.Count > 0)
		{
			CurrDefenderTextTime += Time.deltaTime;
			// The strict greater-than check and the reset to zero drop any leftover time. With
			// three entries the index runs 0, 1, 2 and then wraps back to 0, and with one entry
			// the same text is set again each period.
			if(CurrDefenderTextTime > DefenderTextTime)
			{
				CurrDefenderText++;
				CurrDefenderTextTime = 0.0f;
				if(CurrDefenderText >= DefenderTexts.Count)
				{
					CurrDefenderText = 0;
				}
				DefenderText.text = DefenderTexts[CurrDefenderText];
			}
		}
	}
}
