/*
 * Extension methods for GameObjects in two groups. DisableButton, EnableButton, Show and Hide only
 * record the object in static sets, and IsButtonDisabled reads the disabled set. The Do variants
 * change components at once. Objects stay in a set until they are explicitly removed.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections.Generic;

public static class GameObjectExtensions	
{
	private static HashSet<GameObject> disabled = new HashSet<GameObject>();

	public static void DisableButton(this GameObject go)
	{
		disabled.Add(go);
	}
	
	public static void EnableButton(this GameObject go)
	{
		disabled.Remove(go);
	}
	
	public static bool IsButtonDisabled(this GameObject go)
	{
		return disabled.Contains(go);
	}
	
	/// <summary>
	/// Fully desaturates through UIDesaturate, or sets CanvasGroup alpha to 0.5 when desaturate is
	/// false, adding the component if it is missing. Only the first Button on the object or its
	/// children becomes non-interactable.
	/// </summary>
	public static void DoDisableButton(this GameObject go, bool desaturate = true)
	{
		if(desaturate)
		{
			if(go.GetComponent<UIDesaturate>() == null)
				go.AddComponent<UIDesaturate>();
			
			go.GetComponent<UIDesaturate>().SetDesaturation(1f);
			go.GetComponent<UIDesaturate>().UpdateAppearance();
		}
		else
		{
			if(go.GetComponent<CanvasGroup>() == null)
				go.AddComponent<CanvasGroup>();
			
			go.GetComponent<CanvasGroup>().alpha = 0.5f;
		}
		
		if(go.GetComponentInChildren<Button>() != null)
			go.GetComponentInChildren<Button>().interactable = false;
	}
	
	/// <summary>
	/// Reverses DoDisableButton (desaturation 0 or alpha 1). Pass the same desaturate value, since
	/// the other mode's component is left unchanged.
	/// </summary>
	public static void DoEnableButton(this GameObject go, bool desaturate = true)
	{
		if(desaturate)
		{
			if(go.GetComponent<UIDesaturate>() == null)
				go.AddComponent<UIDesaturate>();
			
			go.GetComponent<UIDesaturate>().SetDesaturation(0f);
			go.GetComponent<UIDesaturate>().UpdateAppearance();
		}
		else
		{
			if(go.GetComponent<CanvasGroup>() == null)
				go.AddComponent<CanvasGroup>();
			
			go.GetComponent<CanvasGroup>().alpha = 1.0f;
		}
		
		if(go.GetComponentInChildren<Button>() != null)
			go.GetComponentInChildren<Button>().interactable = true;
	}
	
	private static HashSet<GameObject> hidden = new HashSet<GameObject>();

	public static void Show(this GameObject go)
	{
		hidden.Remove(go);
	}
	
	public static void Hide(this GameObject go)
	{
		hidden.Add(go);
	}
	
	public static void DoShow(this GameObject go)
	{
		if(go.GetComponent<UIShowHide>() != null)
			go.GetComponent<UIShowHide>().Show();
	}
	
	public static void DoHide(this GameObject go)
	{
		if(go.GetComponent<UIShowHide>() != null)
			go.GetComponent<UIShowHide>().Hide();
	}
}
