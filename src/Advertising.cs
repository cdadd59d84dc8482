/*
 * Keeps per-placement rewarded-video view limits and cooldowns, and turns a rewarded IronSource
 * video into a server command. Placements come from the inspector or JSON. OnPulled replaces the
 * view and seconds counters with server data, and a RealtimeManager callback registered in Awake
 * counts the seconds down. ShowRewardedVideo checks the placement name, then either grants the
 * reward at once when the shop's VIP component has time left or asks IronSource to play the video.
 * The video's rewarded event leads to the same command. Master volume is saved and muted while an
 * ad is open and restored when it closes.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using UnityEngine;

public class Advertising : ConfigResource
{
	/// <summary>
	/// A configured placement. Its TimeSpan fields are not serialized directly, so the callbacks
	/// mirror them into the seconds fields and mirror the free pack reference into its id.
	/// </summary>
	[Serializable]
	private class Placement : ISerializationCallbackReceiver
	{
		[JsonConverter(typeof(StringEnumConverter))]
		public Action action;
		public string name;
		[HideInInspector]
		[SerializeField]
		public double durationIntervalSeconds = 0.0;
		[NonSerialized]
		[Inspect]
		public TimeSpan durationInterval = default(TimeSpan);
		[HideInInspector]
		[SerializeField]
		public double capIntervalSeconds = 0.0;
		[NonSerialized]
		[Inspect]
		public TimeSpan capInterval = default(TimeSpan);
		public int cap;
		[Inspect("ShouldShowFreePack")]
		[JsonIgnore]
		public RuntimeStoreItemReference freePack;
		[HideInInspector]
		[JsonProperty("freePack")]
		[SerializeField]
		public string freePackId;

		private bool ShouldShowFreePack()
		{
			return action == Action.ReduceFreePackTime;
		}

		/// <summary>
		/// Copies the inspector values into the serialized fields; a null free pack writes a null
		/// id.
		/// </summary>
		public void OnBeforeSerialize()
		{
			durationIntervalSeconds = durationInterval.TotalSeconds;
			capIntervalSeconds = capInterval.TotalSeconds;
			freePackId = ((freePack != null) ? freePack.Id : null);
		}

		/// <summary>
		/// Rebuilds the TimeSpans from seconds, e.g. 90 gives 00:01:30; only the two intervals are
		/// set here.
		/// </summary>
		public void OnAfterDeserialize()
		{
			durationInterval = TimeSpan.FromSeconds(durationIntervalSeconds);
			capInterval = TimeSpan.FromSeconds(capIntervalSeconds);
		}
	}

	public enum Action
	{
		ReduceFreePackTime,
		EnableCampaignPremiumRewards
	}

	[SerializeField]
	[JsonProperty]
	private List<Placement> placements;

	/// <summary>
	/// Views remaining per placement name, as last pulled; a placement absent from this map has no
	/// view limit in IsPlacementAvailable.
	/// </summary>
	private Dictionary<string, int> ViewsLeft
	{
		get;
		set;
	}

	/// <summary>
	/// Cooldown seconds per placement name, counted down locally between pulls.
	/// </summary>
	private Dictionary<string, long> SecondsLeft
	{
		get;
		set;
	}

	/// <summary>
	/// Master volume captured when an ad opens, so it can be put back when it closes.
	/// </summary>
	private float Volume
	{
		get;
		set;
	}

	protected override void Awake()
	{
		base.Awake();
		ViewsLeft = new Dictionary<string, int>();
		SecondsLeft = new Dictionary<string, long>();
		// Elapsed real time is passed to Decrement, which subtracts it from every cooldown.
		GetComponent<RealtimeManager>().Add(Decrement);
	}

	private void Decrement(int seconds)
	{
		// The keys are copied first because assigning through the indexer while enumerating the
		// dictionary's own key collection would invalidate the enumerator.
		List<string> list = new List<string>(SecondsLeft.Keys);
		foreach (string item in list)
		{
			SecondsLeft[item] -= seconds;
			// Clamps at zero, e.g. 5 seconds left minus 12 elapsed gives 0, not -7.
			if (SecondsLeft[item] < 0)
			{
				SecondsLeft[item] = 0L;
			}
		}
	}

	private void OnValidate()
	{
		foreach (Placement placement in placements)
		{
			// This only logs; duplicates stay in the list, and the later lookups by name use the
			// first match.
			if (placements.FindAll((Placement x) => x.name == placement.name).Count > 1)
			{
				UnityEngine.Debug.LogError(string.Format("Ad placements must have unique name - you've got {0} multiple times in there", placement.name));
			}
		}
	}

	/// <summary>
	/// Expects a JSON object holding views_left and seconds_left objects; both maps are replaced
	/// wholesale, and a missing key throws from the dictionary indexer.
	/// </summary>
	public void OnPulled(string data)
	{
		Dictionary<string, object> dictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
		ViewsLeft = JsonConvert.DeserializeObject<Dictionary<string, int>>(dictionary["views_left"].ToString());
		SecondsLeft = JsonConvert.DeserializeObject<Dictionary<string, long>>(dictionary["seconds_left"].ToString());
	}

	public bool IsPlacementAvailable(string placement)
	{
		// Both the view limit and IronSource's own availability must allow it, so a placement at 0
		// views is unavailable even when a video is loaded.
		return (!ViewsLeft.ContainsKey(placement) || ViewsLeft[placement] > 0) && IronSource.Agent.isRewardedVideoAvailable();
	}

	public int GetSecondsLeft(string placement)
	{
		// Unknown placements report 0; the stored long is narrowed to int.
		return SecondsLeft.ContainsKey(placement) ? ((int)SecondsLeft[placement]) : 0;
	}

	/// <summary>
	/// Returns the longest cooldown among placements with the given action, e.g. two
	/// ReduceFreePackTime placements at 30 and 120 give 120. Keys with no configured placement are
	/// skipped, and 0 means none is cooling down.
	/// </summary>
	public int GetSecondsLeft(Action placement_action)
	{
		int num = 0;
		foreach (string key in SecondsLeft.Keys)
		{
			Placement placement = placements.Find((Placement x) => x.name == key);
			if (placement != null && placement.action == placement_action && num < SecondsLeft[key])
			{
				num = (int)SecondsLeft[key];
			}
		}
		return num;
	}

	public void ShowRewardedVideo(string placement)
	{
		if (placements.Find((Placement x) => x.name == placement) == null)
		{
			UnityEngine.Debug.LogError("invalid placement: " + placement);
		}
		else if (SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft > 0)
		{
			OnRewardedVideoAdRewarded(placement);
		}
		else
		{
			IronSource.Agent.showRewardedVideo(placement);
		}
	}

	/// <summary>
	/// Shows the connecting overlay and queues a watch_incentivised_video command. Its validate
	/// callback lowers the local view count, pops the overlay that was pushed here, and re-pulls
	/// the shop so the counters match the server.
	/// </summary>
	private void OnRewardedVideoAdRewarded(string placement)
	{
		Singleton<ConnectingUI>.Instance.Push();
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "watch_incentivised_video";
		command.args.Add("placement", placement);
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = delegate
		{
			if (ViewsLeft.ContainsKey(placement))
			{
				ViewsLeft[placement]--;
			}
			Singleton<ConnectingUI>.Instance.Pop();
			GetComponent<Shop>().Pull(null, true);
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	/// <summary>
	/// Subscribes to the IronSource rewarded-video events; only the opened, closed and rewarded
	/// handlers have bodies.
	/// </summary>
	private void Start()
	{
		IronSourceEvents.onRewardedVideoAdOpenedEvent += RewardedVideoAdOpenedEvent;
		IronSourceEvents.onRewardedVideoAdClosedEvent += RewardedVideoAdClosedEvent;
		IronSourceEvents.onRewardedVideoAvailabilityChangedEvent += RewardedVideoAvailabilityChangedEvent;
		IronSourceEvents.onRewardedVideoAdStartedEvent += RewardedVideoAdStartedEvent;
		IronSourceEvents.onRewardedVideoAdEndedEvent += RewardedVideoAdEndedEvent;
		IronSourceEvents.onRewardedVideoAdRewardedEvent += RewardedVideoAdRewardedEvent;
		IronSourceEvents.onRewardedVideoAdShowFailedEvent += RewardedVideoAdShowFailedEvent;
	}

	private void RewardedVideoAdOpenedEvent()
	{
		Volume = Singleton<Session>.Instance.Player.MasterVolume;
		Singleton<Session>.Instance.Player.MasterVolume = 0f;
	}

	private void RewardedVideoAdClosedEvent()
	{
		Singleton<Session>.Instance.Player.MasterVolume = Volume;
	}

	private void RewardedVideoAvailabilityChangedEvent(bool available)
	{
	}

	private void RewardedVideoAdStartedEvent()
	{
	}

	private void RewardedVideoAdEndedEvent()
	{
	}

	private void RewardedVideoAdRewardedEvent(IronSourcePlacement placement)
	{
		// The placement name from IronSource is passed on as is, without the name check that
		// ShowRewardedVideo makes.
		OnRewardedVideoAdRewarded(placement.getPlacementName());
	}

	private void RewardedVideoAdShowFailedEvent(IronSourceError error)
	{
	}
}
