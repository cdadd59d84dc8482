/*
 * Holds a list of A/B experiments, each with a name, a new-clients-only flag, a date window,
 * alternatives and a player-to-alternative map. Dates are edited as DateTime but stored as
 * millisecond counts from 1970-01-01, converted in Unity's serialization callbacks.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using AdvancedInspector;
using Newtonsoft.Json;

public class ABTesting : ConfigResource {

	[SerializeField]
	[Inspect]
	[JsonProperty]
	private List<Experiment> experiments;
	public List<Experiment> Experiments { get{ return experiments; } }

	[System.Serializable]
	public class Experiment : ISerializationCallbackReceiver {
		public string name;
		public bool newClientsOnly;
		[Inspect]
		[JsonIgnore]
		private DateTime startDate;

		[SerializeField]
		[JsonProperty]
		[HideInInspector]
		private long start;

		[Inspect]
		[JsonIgnore]
		private DateTime endDate;

		[SerializeField]
		[JsonProperty]
		[HideInInspector]
		private long end;
		public List<string> alternatives;

		[System.Serializable]
		public class SSDictionary : AdvancedInspector.UDictionary<string, string>{
		}

		public SSDictionary playerIdsToAlternative;

		/// <summary>
		/// Rebuilds start and end before Unity writes the object, dropping fractional milliseconds;
		/// a startDate one day past the epoch gives start = 86400000.
		/// </summary>
		public void OnBeforeSerialize(){
			var epoch = new DateTime(1970, 1, 1);
			TimeSpan ts = startDate - epoch;
			start = (long)ts.TotalMilliseconds;
			ts = endDate - epoch;
			end = (long)ts.TotalMilliseconds;
		}

		/// <summary>
		/// Reverses OnBeforeSerialize after loading, so start = 86400000 restores a startDate one
		/// day past the epoch.
		/// </summary>
		public void OnAfterDeserialize(){
			var epoch = new DateTime(1970, 1, 1);
			TimeSpan ts = TimeSpan.FromMilliseconds(start);
			startDate = epoch + ts;
			ts = TimeSpan.FromMilliseconds(end);
			endDate = epoch + ts;
		}
	}
}
