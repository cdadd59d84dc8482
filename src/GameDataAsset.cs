/*
 * Base class for data ScriptableObjects. On enable it assigns a random GUID as ID when none is
 * stored, exposes the asset name in the inspector, and can log the asset as JSON.
 */
using UnityEngine;
using System;
using AdvancedInspector;
using Newtonsoft.Json;

[Serializable]
public abstract class GameDataAsset : ScriptableObject 
{
	[ReadOnly]
	public string ID;
	
	[Inspect]
	protected string Name
	{
		get { return name; }
		set { name = value; }
	}
	
	[Inspect(Level = InspectorLevel.Debug)]
	public void Serialise()
	{
		Debug.Log(JsonConvert.SerializeObject(this));
	}
	
	void OnEnable()
	{
		if (ID == null)
			ID = Guid.NewGuid().ToString();
	}
}
