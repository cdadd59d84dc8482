/*
 * A serializable wrapper for a config resource's string id, shown read-only in the inspector.
 * ResetValue replaces the id with a new GUID string.
 */
using System;
using UnityEngine;
using AdvancedInspector;

[Serializable]
public class ConfigId
{
	[SerializeField]
	[Inspect]
	[ReadOnly]
	private string value;

	public ConfigId()
	{
	}

	public ConfigId(string s)
	{
		this.value = s;
	}

	public string Value
	{
		get
		{
			return this.value;
		}
	}

	public void ResetValue()
	{
		this.value = Guid.NewGuid().ToString();
	}
}
