/*
 * Records each child Graphic's colour the first time it is seen as its default, then writes back a
 * colour lerped from that default toward a tinted luminance grey by the current amount. Graphics
 * added later are picked up by the next public call. SetDefaultColor replaces a stored default so
 * the old colour is not written back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Greys out the graphics under its object, blending each from its default colour to its tinted
/// grey.
/// </summary>
public class UIDesaturate : MonoBehaviour
{
	public Color DesaturatedTint = new Color(0.5f, 0.5f, 0.5f, 1f);

	private Dictionary<Graphic, Color> defaultColors;
	private float desaturation;

	public float CurrentDesaturation
	{
		get { return desaturation; }
	}

	void Awake()
	{
		AddMissingDefaultStateItems();
	}

	public void AddMissingDefaultStateItems()
	{
		if (defaultColors == null)
			defaultColors = new Dictionary<Graphic, Color>();
		foreach (Graphic g in GetComponentsInChildren<Graphic>(true))
		{
			// Stored defaults are never refreshed, so a colour set directly on a graphic is
			// overwritten by the next UpdateAppearance unless it goes through SetDefaultColor.
			if (!defaultColors.ContainsKey(g))
				defaultColors[g] = g.color;
		}
	}

	public bool Contains(Graphic g)
	{
		AddMissingDefaultStateItems();
		return defaultColors.ContainsKey(g);
	}

	public void SetDefaultColor(Graphic g, Color c)
	{
		AddMissingDefaultStateItems();
		defaultColors[g] = c;
		Apply(g, c);
	}

	public void SetDesaturation(float amount)
	{
		desaturation = Mathf.Clamp01(amount);
		UpdateAppearance();
	}

	public void UpdateAppearance()
	{
		AddMissingDefaultStateItems();
		foreach (KeyValuePair<Graphic, Color> kvp in defaultColors)
		{
			// Destroyed graphics compare equal to null and are skipped, but they stay in the
			// dictionary.
			if (kvp.Key != null)
				Apply(kvp.Key, kvp.Value);
		}
	}

	void Apply(Graphic g, Color c)
	{
		// The weights sum to 1, so for example pure red gives a grey of 0.3, and with the default
		// tint the result is 0.15, 0.15, 0.15.
		float grey = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
		Color desaturated = new Color(grey * DesaturatedTint.r, grey * DesaturatedTint.g, grey * DesaturatedTint.b, c.a * DesaturatedTint.a);
		// An amount of 0 keeps the default colour and 1 gives the full tinted grey.
		g.color = Color.Lerp(c, desaturated, desaturation);
	}
}
