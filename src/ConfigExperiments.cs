/*
 * A config resource holding one experiments string, saved to JSON and by Unity but hidden from the
 * inspector.
 */
using Newtonsoft.Json;
using UnityEngine;

public class ConfigExperiments : ConfigResource
{
	[JsonProperty]
	[SerializeField]
	[HideInInspector]
	private string experiments;

	public string Experiments
	{
		get
		{
			return this.experiments;
		}
		set
		{
			this.experiments = value;
		}
	}
}
