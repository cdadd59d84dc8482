/*
 * Holds a serialized list of scene objects in a ScriptableObject; SceneNames builds a new list on
 * each access.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[Serializable]
public class DungeonScenesEnum : ScriptableObject
{	
	private static DungeonScenesEnum scenesEnum;
	
	public List<UnityEngine.Object> scenes;
	
	public static List<string> SceneNames
	{
		get
		{
			List<string> ret = new List<string>();
			
			return ret;
		}
	}
}
