/*
 * Keeps every enabled instance in one shared static set, so Showing is true while at least one
 * instance is enabled.
 */
using UnityEngine;
using System.Collections.Generic;

public class FullScreenUI : MonoBehaviour 
{
	private static HashSet<FullScreenUI> enabledInstances = new HashSet<FullScreenUI>();
	
	public static bool Showing
	{
		get { return enabledInstances.Count > 0; }
	}
	
	void OnEnable()
	{
		enabledInstances.Add(this);
	}
	
	void OnDisable()
	{
		enabledInstances.Remove(this);
	}
}
