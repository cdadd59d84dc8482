using System;
using UnityEngine;

/// <summary>
/// A length of time set in the inspector or from config, read back in whole seconds.
/// </summary>
[Serializable]
public class Duration
{
	[SerializeField] private long seconds;

	public TimeSpan Timeframe
	{
		get { return TimeSpan.FromSeconds(seconds); }
		set { seconds = (long)value.TotalSeconds; }
	}

	public long TimeInSeconds
	{
		get { return seconds; }
	}
}
