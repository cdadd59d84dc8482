/*
 * Text, colour and font size for one TextSwitcherClip.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

[Serializable]
public class TextSwitcherBehaviour : PlayableBehaviour
{
	public string text;	
	public Color color = Color.white;
	public int fontSize = 14;
}
