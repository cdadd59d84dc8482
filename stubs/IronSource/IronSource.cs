// Stand-in for the IronSource ads SDK (ad service, not rebuilt here): initialises, but no rewarded
// video is ever available; asking to show one reports a show failure.
using System;

public class IronSource
{
	public static IronSource Agent { get; } = new IronSource();

	string appKey;
	string userId;
	bool paused;

	public void init(string appKey)
	{
		this.appKey = appKey;
		UnityEngine.Debug.Log("[IronSource] init (no ads in this build)");
	}

	public void setUserId(string userId)
	{
		this.userId = userId;
	}

	public void onApplicationPause(bool isPaused)
	{
		paused = isPaused;
	}

	/// <summary>
	/// Always false here; the SDK reports whether a video is ready.
	/// </summary>
	public bool isRewardedVideoAvailable()
	{
		return false;
	}

	/// <summary>
	/// Fails at once, synchronously, instead of showing an ad and raising events later as the SDK
	/// does.
	/// </summary>
	public void showRewardedVideo(string placementName)
	{
		IronSourceEvents.RaiseRewardedVideoAdShowFailed(new IronSourceError(509, "No ads to show for placement " + placementName));
	}
}

public static class IronSourceEvents
{
	public static event Action onRewardedVideoAdOpenedEvent;
	public static event Action onRewardedVideoAdClosedEvent;
	public static event Action<bool> onRewardedVideoAvailabilityChangedEvent;
	public static event Action onRewardedVideoAdStartedEvent;
	public static event Action onRewardedVideoAdEndedEvent;
	public static event Action<IronSourcePlacement> onRewardedVideoAdRewardedEvent;
	public static event Action<IronSourceError> onRewardedVideoAdShowFailedEvent;

	internal static void RaiseRewardedVideoAdShowFailed(IronSourceError error)
	{
		onRewardedVideoAdShowFailedEvent?.Invoke(error);
	}
}

public class IronSourcePlacement
{
	readonly string placementName;

	public IronSourcePlacement(string placementName)
	{
		this.placementName = placementName;
	}

	public string getPlacementName()
	{
		return placementName;
	}
}

public class IronSourceError
{
	readonly int code;
	readonly string description;

	public IronSourceError(int code, string description)
	{
		this.code = code;
		this.description = description;
	}

	public override string ToString()
	{
		return code + " : " + description;
	}
}
