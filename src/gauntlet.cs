/*
 * Runs the client side of the Gauntlet mode. It pulls the player's gauntlet state from the server,
 * loads the event assets that state names, tracks attempts, keys and cooldown timers, and reports
 * each step of a run to the server as command packets. Pull sends an HTTP GET. OnPulled then loads
 * the current event and the attempt's event on demand, and CopyFromPersistence rebuilds the
 * attempt list and schedules local notifications. Enter, OnRoomComplete, OnLose, BuyRevive,
 * BankRewards and ConfirmLose each change the current attempt locally before queueing the matching
 * server command. Reward ids from server replies go through ProcessRewards into the pending or
 * received reward managers under the gauntlet group key.
 */
using UnityEngine;
using UnityEngine.UI;
using BestHTTP;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


/// <summary>
/// Config singleton for the gauntlet. Its serialized fields come from config, while attempt, key,
/// score and timer state is replaced from the server on every pull. Most members read the current
/// attempt through CurrentAttempt, so they assume a pull has already completed.
/// </summary>
[System.Serializable]
public class Gauntlet : SingletonConfig<Gauntlet>
{
	public static readonly string LOG_PREFIX = "Gauntlet: ";
	/// <summary>
	/// When false, Awake and Start return early (so no timers are registered) and IsUnlocked
	/// returns false.
	/// </summary>
	public static readonly bool DO_ENABLE_GAUNTLET = true;
	/// <summary>
	/// While false, BuyExtraAttempt logs an error and returns before any gems are spent.
	/// </summary>
	public static readonly bool DO_ALLOW_BUY_KEYS = false;
	/// <summary>
	/// Gates every Debug.Log in this class; LogError calls are not gated.
	/// </summary>
	public static readonly bool DO_DEBUG = false;

	/// <summary>
	/// Group key used for received and pending rewards, for Reward.GiveReward, and as the shop
	/// source when the player lacks gems.
	/// </summary>
	public const string REWARDS_GROUP_KEY = "gauntlet";

	/// <summary>
	/// Raised at the end of OnPulled, after the on_pulled callback, on the paths that do not stop
	/// with DownloadFailed.
	/// </summary>
	public static Action OnPulledEvent;

	/// <summary>
	/// Enter sets InProgress, OnLose sets Lost, and the last room of OnRoomComplete sets Won.
	/// BankRewards, ConfirmLose and ResetAttempt set NotStarted again.
	/// </summary>
	public enum AttemptState
	{
		NotStarted,
		InProgress,
		Won,
		Lost
	}

	[JsonProperty]
	public int fameLevelRequired;

	[JsonProperty]
	public int dailyAttempts;

	[JsonProperty]
	[ExportOnly]
	List<string> events;

	[SerializeField]
	[JsonProperty]
	[HideInInspector]
	List<GauntletFloorRewards> floorRewards;

	[SerializeField]
	GameObject rewardsUIPrefab;

	/// <summary>
	/// Overwritten by each pull. Enter decrements it locally and BuyExtraAttempt increments it, so
	/// it can drift from the server until the next pull.
	/// </summary>
	private int attemptsLeft;

	public int CurrFloorIdx { get; set; }

	/// <summary>
	/// Id string of the server's current event, copied from persistence. CurrentAttempt matches
	/// attempts against this string, not against the loaded CurrentEvent object.
	/// </summary>
	private string currentEvent;

	/// <summary>
	/// Rebuilt from persistence on every pull. CurrentAttempt scans it from the end, so later
	/// entries win.
	/// </summary>
	List<AttemptData> eventAttempts = new List<AttemptData>();
	/// <summary>
	/// Keyed by floor index and replaced wholesale by the server's dictionary in
	/// CopyFromPersistence.
	/// </summary>
	Dictionary<int, int> maxScores = new Dictionary<int, int>();
	List<string> lastAccumulatedRewards = new List<string>();

	/// <summary>
	/// Both counters are set by the server and counted down by the RealtimeManager callbacks
	/// registered in Start.
	/// </summary>
	private int secondsToMoreAttempts;
	private int secondsToCooldown;

	/// <summary>
	/// -1 means no floor has been recorded yet, so the first ChooseFloor call with any floor of 0
	/// or more records it.
	/// </summary>
	private int CurrFloorRewardsSpawned = -1;

	public bool ShouldDisplayRewardsFirst { get; set; }

	public int AttemptsLeft
	{
		get
		{
			return attemptsLeft;
		}
	}

	public int SecondsToMoreAttempts
	{
		get
		{
			return secondsToMoreAttempts;
		}
	}

	public int TotalGauntletRoomsEntered { get; set; }

	public int TotalGauntletRoomsWon { get; set; }

	/// <summary>
	/// Set from the attempt's room index in OnPulled and Enter; it stays 0 when no attempt is in
	/// progress.
	/// </summary>
	private int PreviousRoomIdx { get; set; }

	/// <summary>
	/// Follows the attempt's roomIdx after each OnRoomComplete and is re-seeded from
	/// PreviousRoomIdx on pull.
	/// </summary>
	private int CurrRoomIdx { get; set; }

	public bool IsMultiElementGauntletAttempt
	{
		get
		{
			// True when either the attempt's loaded event or the current event has more than one
			// element. This lets a run on an older multi-element event still count after the
			// current event changes.
			return
				(CurrentAttempt != null && CurrentAttempt.AttemptEvent != null && CurrentAttempt.AttemptEvent.GauntletNumElements > 1) ||
				(CurrentEvent != null && CurrentEvent.GauntletNumElements > 1);
		}
	}

	//Globals Accessors
	public List<GauntletFloorRewards> GauntletFloorRewards
	{
		get
		{
			return floorRewards;
		}
	}

	private GauntletEvent currEvent;
	public GauntletEvent CurrentEvent
	{
		get
		{
			return currEvent;
		}
		set
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "CurrentEvent changed from [" + (currEvent == null ? "NULL" : currEvent.Id) + "] to [" + (value == null ? "NULL" : value.Id) + "]");
			currEvent = value;
		}
	}

	private bool doNeedToUpdatePendingRewards = false;
	private bool pulling = false;

	public bool IsAttemptInProgress
	{
		get { return CurrentAttempt != null && CurrentAttempt.IsInProgress; }
	}

	public AttemptData CurrentAttempt
	{
		get
		{
			// Prefers the newest attempt that is in progress. If none is, it falls back to the
			// newest attempt whose eventId equals the pulled event id, and otherwise returns null.
			// For example, with attempts [A in progress, B matching], A is returned.
			if (eventAttempts == null)
				return null;
			for (int a = eventAttempts.Count - 1; a >= 0; --a)
				if (eventAttempts[a].IsInProgress)
					return eventAttempts[a];

			for (int a = eventAttempts.Count - 1; a >= 0; --a)
				if (eventAttempts[a].eventId == currentEvent)
					return eventAttempts[a];

			return null;
		}
	}

	public GauntletFloor CurrentAttemptFloor
	{
		// Uses the attempt's own event when one is loaded, so a run continues on its original
		// event's floors.
		get { return GetAttemptFloor(CurrFloorIdx); }
	}

	public int CurrentAttemptRoomIndex
	{
		// Falls back to room 0 whenever no attempt is in progress, including a Won or Lost
		// attempt.
		get { return IsAttemptInProgress ? CurrentAttempt.roomIdx : 0; }
	}

	public DungeonBase CurrentAttemptRoom
	{
		get
		{
			// With no attempt, this is the first room of the current floor; an empty room list
			// would throw ArgumentOutOfRangeException here.
			if (CurrentAttempt != null)
				return CurrentAttempt.room;
			else
				return CurrentAttemptFloorRooms[0];
		}
	}

	public List<DungeonBase> CurrentAttemptFloorRooms
	{
		get { return CurrentAttemptFloor.rooms; }
	}

	public int TotalRooms
	{
		get { return CurrentAttemptFloorRooms.Count; }
	}

	public int TotalWaves
	{
		get
		{
			// Sums the waves of every room on the current floor, e.g. rooms of 3 and 4 waves give
			// 7.
			int s = 0;
			var floor = CurrentAttemptFloor;
			foreach (var room in floor.rooms)
				s += room.GetRoomCount();
			return s;
		}
	}

	public int MaxScore
	{
		get
		{
			// Floors with no recorded score report 0.
			if (maxScores.ContainsKey(CurrFloorIdx))
				return maxScores[CurrFloorIdx];
			else
				return 0;
		}
	}

	/// <summary>
	/// Event ids kept in memory, with at most one entry per id because viewedDiffRunForEvent skips
	/// ids already present.
	/// </summary>
	List<string> attemptsViewedToday = new List<string>();
	public bool hasViewedDiffRunForEvent(string attemptEventId)
	{
		return attemptsViewedToday.Contains(attemptEventId);
	}
	public void viewedDiffRunForEvent(string attemptEventId)
	{
		if (attemptsViewedToday.Contains(attemptEventId))
			return;
		attemptsViewedToday.Add(attemptEventId);
	}

	public GauntletFloor GetAttemptFloor(int floor)
	{
		// The floor index must be within the chosen event's floors. With no attempt event,
		// CurrentEvent must already be loaded by a pull.
		if (CurrentAttempt != null && CurrentAttempt.AttemptEvent != null)
			return CurrentAttempt.AttemptEvent.floors[floor];
		else
			return CurrentEvent.floors[floor];
	}

	/// <summary>
	/// Same sum as TotalWaves but for any floor index rather than CurrFloorIdx.
	/// </summary>
	public int GetTotalWaves(int floor)
	{
		int result = 0;
		var floor_data = GetAttemptFloor(floor);
		foreach (var room in floor_data.rooms)
			result += room.GetRoomCount();
		return result;
	}

	public int GetMaxScore(int floor)
	{
		if (maxScores.ContainsKey(floor))
			return maxScores[floor];
		else
			return 0;
	}

	public bool IsUnlocked()
	{
		// The fame check comes first, so a disabled gauntlet reports locked only to players who
		// already meet the fame level.
		if (fameLevelRequired > Singleton<Session>.Instance.Player.FameLevel)
			return false;

		return DO_ENABLE_GAUNTLET;
	}

	// Config Export Methods

	public override void OnBeforeExportConfig()
	{
		base.OnBeforeExportConfig();
	}

	protected override void Awake()
	{
		base.Awake();

		if (!DO_ENABLE_GAUNTLET)
			return;

		// CurrentEvent stays null until the first pull finishes loading an event.
		CurrFloorIdx = 0;
		CurrentEvent = null;
	}

	private void ScheduleNotifications()
	{
		// The refill notification fires secondsToMoreAttempts from now while keys are below the
		// daily count; otherwise it is removed. The cooldown notification follows the same pattern
		// for secondsToCooldown.
		if (attemptsLeft < dailyAttempts)
			Singleton<NotificationManager>.Instance.AddLocalNotification("catacombs_keys", "The Gauntlet is calling you once again. Fortune and glory await!".Localise("GAUNTLET_NOTIFICATION_MORE_KEYS"), DateTime.Now.AddSeconds(secondsToMoreAttempts));
		else
			Singleton<NotificationManager>.Instance.RemoveLocalNotification("catacombs_keys");

		if (secondsToCooldown > 0)
			Singleton<NotificationManager>.Instance.AddLocalNotification("catacombs_cooldown", "The Gauntlet has reopened!".Localise("GAUNTLET_NOTIFICATION_REOPENED"), DateTime.Now.AddSeconds(secondsToCooldown));
		else
			Singleton<NotificationManager>.Instance.RemoveLocalNotification("catacombs_cooldown");
	}

	void Start()
	{
		if (!DO_ENABLE_GAUNTLET)
			return;

		// The RealtimeManager is added to this same GameObject; each registered callback receives
		// the number of elapsed seconds.
		RealtimeManager rtm = gameObject.AddComponent<RealtimeManager>();
		rtm.Add(DecrementSecondsToMoreAttempts);
		rtm.Add(DecrementSecondsToCooldown);
	}

	void DecrementSecondsToMoreAttempts(int seconds)
	{
		// The counter keeps falling below zero, so every tick after it runs out calls Pull again
		// until a pull replaces it. The pulling flag keeps these calls from overlapping. No pull
		// is made while FrontEnd is absent.
		secondsToMoreAttempts -= seconds;
		if (secondsToMoreAttempts <= 0 && Singleton<FrontEnd>.Instance != null)
		{
			// Hacky check to close the buy key ui if we receive the response from the server while it is open
			if (Singleton<GauntletUI>.Instance != null && GauntletUI.SM.CurrentState == "NotEnoughKeys")
				GauntletUI.SM.SendEvent("Back");

			Pull(null);
		}
	}

	void DecrementSecondsToCooldown(int seconds)
	{
		// Stops at zero, so Pull runs only on the tick that crosses it. For example, 2 seconds
		// left and a 5 second tick gives -3 and one Pull; later ticks return here.
		if (secondsToCooldown <= 0)
			return;

		secondsToCooldown -= seconds;
		if (secondsToCooldown <= 0 && Singleton<FrontEnd>.Instance != null)
			Pull(null);
	}

	string CooldownString()
	{

		return string.Format("The Gauntlet is closed! It will reopen in {0:c}".Localise("GAUNTLET_CLOSED"), CooldownTimeString());
	}

	public string CooldownTimeString()
	{
		// The constant TimeSpan format renders 3725 seconds as 01:02:05, and a full day as
		// 1.00:00:00.
		TimeSpan time = new TimeSpan(0, 0, secondsToCooldown);
		return time.ToString();
	}

	public void ShowGauntletFameLockedDialoguePopup()
	{
		// The level shown is fameLevelRequired plus one.
		Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("The Gauntlet\n\nUnlocks at Fame level {0}".Localise("GAUNTLET_FAME_LOCKED"), fameLevelRequired + 1), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }, null, null, null);
	}

	public void ShowGauntletClosedDialoguePopup()
	{
		Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("GAUNTLET_CLOSED".Localise(), CooldownTimeString()), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }, null, null, null);
	}

	public void ActivateUI(int open_floor = -1)
	{
		// Below the fame level, only the popup is shown; no pull is made.
		if (fameLevelRequired > Singleton<Session>.Instance.Player.FameLevel)
		{
			ShowGauntletFameLockedDialoguePopup();
			return;
		}

		// When the gauntlet UI is not open and gauntlet rewards are waiting, the rewards popup is
		// shown and a silent pull refreshes state, instead of opening the UI.
		if ((Singleton<GauntletUI>.Instance == null || !Singleton<GauntletUI>.Instance.IsOpen()) && Singleton<ReceivedRewardsManager>.Instance.HasRewards(Gauntlet.REWARDS_GROUP_KEY))
		{
			SingletonConfig<Gauntlet>.Instance.ShowRewardsPopUp();
			Pull(null);
			return;
		}

		// All routing waits for fresh server state. This callback only runs if no other pull is
		// already in flight, because Pull drops calls while pulling.
		Pull(() =>
		{
			// If player left in an inconsistent state send them to the event again
			if (CurrentAttempt != null)
			{
				// A Lost attempt left over from a quit run is committed through ConfirmLose, and
				// the UI is not opened.
				if (CurrentAttempt.state == AttemptState.Lost)
				{
					SingletonConfig<Gauntlet>.Instance.ConfirmLose(        // force the player to commit their loss in case they quit the game
						CurrentAttempt.eventId,
						() =>
						{
							ShowRewardsPopUp();
						}
					);
					return;
				}
				else if (CurrentAttempt.IsInProgress)
				{
					// A run still in progress reopens on the floor it was played on.
					GauntletUI.SM.SendEvent("Activate");
					ChooseFloor(CurrentAttempt.floorIdx);
					return;
				}
			}
			PreviousRoomIdx = 0;
			// With an explicit floor, the UI is activated before the floor is chosen; the default
			// path chooses floor 0 first and activates afterwards.
			if (open_floor >= 0)
			{
				GauntletUI.SM.SendEvent("Activate");
				ChooseFloor(open_floor);
			}
			else
			{
				ChooseFloor(0);
				GauntletUI.SM.SendEvent("Activate");
			}
		});
	}

	public void Pull(Action on_pulled)
	{
		// Calls made during an in-flight pull are dropped, along with their callbacks.
		if (pulling)
			return;

		pulling = true;

		// The connecting overlay is pushed only when a callback is given; OnPulled pops it under
		// the same condition just before the callback.
		if (on_pulled != null)
			Singleton<ConnectingUI>.Instance.Push();

		// Player id and session key travel as query parameters on this GET path.
		string path = string.Format("v1/player/gauntlet?player={0}&sessionKey={1}",
			Singleton<Session>.Instance.PlayerId,
			Singleton<Session>.Instance.SessionKey);

		HTTPRequest http_request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(path)), HTTPMethods.Get,
		(HTTPRequest request, HTTPResponse response) =>
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + response.DataAsText);

			// The whole body is deserialized into GauntletPersistence, then processing moves into
			// a coroutine so asset loads can be awaited.
			GauntletPersistence persistence = JsonConvert.DeserializeObject<GauntletPersistence>(response.DataAsText);

			StartCoroutine(OnPulled(persistence, on_pulled));
		});

		SingletonConfig<HTTPRequestManager>.Instance.AddRequest(http_request, true);
	}

	IEnumerator OnPulled(GauntletPersistence persistence, Action on_pulled)
	{
		// The previous event instance is destroyed first, so only the freshly loaded event is
		// parented under this object.
		if (CurrentEvent != null)
		{
			Destroy(CurrentEvent.gameObject);
			CurrentEvent = null;
		}

		if (persistence.currentEvent != null)
		{
			// The event asset is loaded on demand. If loading yields no reference, the session
			// state machine gets DownloadFailed and the method stops before any persistence data
			// is copied.
			var ocr = SingletonConfig<ConfigResourceManager>.Instance.GetOnDemandResource<GauntletEvent>(persistence.currentEvent);
			if(ocr != null)
			{
				yield return ocr.Load(this);
				if (ocr.GetReference() == null)
				{
					Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
					pulling = false;
					yield break;
				}

				// Instantiated and parented without keeping world position, and its GauntletEvent
				// becomes CurrentEvent.
				GameObject go = Instantiate(ocr.GetReference());
				go.transform.SetParent(transform, false);
				CurrentEvent = go.GetComponent<GauntletEvent>();
			}
		}
		else
		{
			Debug.LogError(LOG_PREFIX + "The server returned no Gauntlet event! Gauntlet cannot open.");
		}

		// Runs after the event load so that CurrentAttempt's id fallback uses the newly pulled
		// event id.
		CopyFromPersistence(persistence);

		if (CurrentAttempt == null)
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "Current attempt was null. Unable to assign attempt event.");
			PreviousRoomIdx = 0;
			CurrRoomIdx = 0;
		}
		else
		{
			// Reuses the already loaded current event when the attempt belongs to it; otherwise it
			// loads the attempt's own event separately.
			if (CurrentEvent != null && CurrentAttempt.eventId == CurrentEvent.Id)
			{
				if (DO_DEBUG)
					Debug.Log(LOG_PREFIX + "Assigned current event to attempt event.");
				CurrentAttempt.AttemptEvent = CurrentEvent;
			}
			else
			{
				if (DO_DEBUG)
					Debug.Log(LOG_PREFIX + "Assigning event to current attempt that is not the current event. Event id [" + CurrentAttempt.eventId + "]");

				// Same load-or-fail sequence as above, but the instance is stored on the attempt
				// rather than as CurrentEvent.
				var ocr = SingletonConfig<ConfigResourceManager>.Instance.GetOnDemandResource<GauntletEvent>(CurrentAttempt.eventId);
				if(ocr != null)
				{
					yield return ocr.Load(this);
					if (ocr.GetReference() == null)
					{
						Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
						pulling = false;
						yield break;
					}

					GameObject go = Instantiate(ocr.GetReference());
					go.transform.SetParent(transform, false);
					CurrentAttempt.AttemptEvent = go.GetComponent<GauntletEvent>();
				}	
			}

			// Cache previous room for use in RoomComplete
			PreviousRoomIdx = CurrentAttempt.IsInProgress ? CurrentAttempt.roomIdx : 0;
			// Both room indices start equal after a pull.
			CurrRoomIdx = PreviousRoomIdx;
		}

		// Runs only after all asset loading finishes, so callbacks can read CurrentAttempt and its
		// event.
		if (on_pulled != null)
		{
			Singleton<ConnectingUI>.Instance.Pop();
			on_pulled();
		}

		if (OnPulledEvent != null)
			OnPulledEvent();

		// Cleared last, so a Pull issued from inside on_pulled or OnPulledEvent is dropped.
		pulling = false;

		yield break;
	}

	private void CopyFromPersistence(GauntletPersistence persistence)
	{
		attemptsLeft = persistence.attemptsLeft;
		// The dictionary reference is taken from the persistence object as is.
		maxScores = persistence.maxScores;
		secondsToMoreAttempts = persistence.secondsToMoreAttempts;
		secondsToCooldown = persistence.secondsToCooldown;
		currentEvent = persistence.currentEvent;

		TotalGauntletRoomsEntered = persistence.totalGauntetRoomsEntered;
		TotalGauntletRoomsWon = persistence.totalGauntletRoomsWon;

		// Scheduled after the timers and key count are copied, so notifications use the new
		// values.
		ScheduleNotifications();

		// Clean up the current attempt before we process the new attempts
		if (eventAttempts != null)
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "Clearing all Gauntlet event attempt data.");
			for (int a = eventAttempts.Count - 1; a >= 0; --a)
			{
				// If the attempt event is not null and is not the current event we should destroy it
				// since we don't need the asset data any more
				if (eventAttempts[a].AttemptEvent != null && eventAttempts[a].AttemptEvent != CurrentEvent)
				{
					Destroy(eventAttempts[a].AttemptEvent.gameObject);      // Destroy the game object that we instantiated when loading the asset
					eventAttempts[a].AttemptEvent = null;
				}
			}
			// The list is emptied after the loop, so AttemptData objects from the previous pull
			// are never reused.
			eventAttempts.Clear();
		}

		if (DO_DEBUG)
			Debug.Log(LOG_PREFIX + "Parsing persistance event attempts. Num found [" + (persistence.eventAttempts == null ? "NULL" : persistence.eventAttempts.Count.ToString()) + "]");
		if (persistence.eventAttempts != null && persistence.eventAttempts.Count > 0)
		{
			// One AttemptData per dictionary entry. The dictionary's enumeration order sets list
			// order, which decides which attempt CurrentAttempt returns first.
			foreach (KeyValuePair<string, AttemptDataPersistence> data in persistence.eventAttempts)
			{
				AttemptData attempt = new AttemptData();
				attempt.LoadFromPersistence(data.Value);
				eventAttempts.Add(attempt);
			}
		}
	}

	void OnApplicationPause(bool p)
	{
		// On resume from pause, gauntlet state is refreshed silently, but only while the gauntlet
		// UI exists and is not Inactive.
		if (!p && Singleton<GauntletUI>.Instance != null && GauntletUI.SM.CurrentState != "Inactive")
		{
			Pull(null);
		}
	}

	public void Enter(bool gem_attempt = false)
	{
		// A full team is required before anything else, including the key check.
		if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("DC_TEAM_INCOMPLETE".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }, null, null, null);
			return;
		}

		// Resuming an in-progress run costs no key; a new run with no keys moves the UI to
		// NotEnoughKeys.
		if (attemptsLeft <= 0 && !IsAttemptInProgress)
		{
			GauntletUI.SM.SendEvent("NotEnoughKeys");
			return;
		}

		// The new attempt is not in progress yet, so the lines below reach it through
		// CurrentAttempt's event-id match against the pulled event id.
		if (CurrentAttempt == null)
		{
			AttemptData attempt = new AttemptData();
			attempt.eventId = CurrentEvent.Id;
			attempt.roomIdx = 0;
			attempt.AttemptEvent = CurrentEvent;
			eventAttempts.Add(attempt);
		}

		CurrentAttempt.floorIdx = CurrFloorIdx;
		CurrentAttempt.gemAttempt = gem_attempt;
		// A fresh start spends one key, clears all run lists and snapshots the selected team with
		// full health. A resumed run skips this and keeps its stored health.
		if (!IsAttemptInProgress)
		{
			--attemptsLeft;

			CurrentAttempt.roomIdx = 0;
			CurrentAttempt.state = AttemptState.InProgress;
			CurrentAttempt.archetypes.Clear();
			CurrentAttempt.archetypeHealthValues.Clear();
			CurrentAttempt.accumulatedRewards.Clear();
			CurrentAttempt.accumulatedRewardElements.Clear();
			foreach (var team_member in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
			{
				CurrentAttempt.archetypes.Add(team_member.Archetype);
				CurrentAttempt.archetypeHealthValues.Add(team_member.Archetype.Health);
			}

			CommandManager.Packet packet = new CommandManager.Packet();

			// For a gem entry, the buy command is placed in the same packet ahead of the enter
			// command.
			if(gem_attempt)
			{
				CommandManager.Command buy_attempt_command_ = new CommandManager.Command();
				buy_attempt_command_.cmd = "gauntlet_buy_attempt";
				buy_attempt_command_.args.Add("floorIdx", CurrFloorIdx);

				packet.commands.Add(buy_attempt_command_);
			}

			CommandManager.Command enter_command = new CommandManager.Command();
			enter_command.cmd = "gauntlet_enter";
			enter_command.args.Add("attempt_data", CurrentAttempt.GetPersistence());

			packet.commands.Add(enter_command);
			packet.validate = (object response) =>
			{
				if (DO_DEBUG)
					Debug.Log(LOG_PREFIX + "Server  response: " + response);

				if (gem_attempt)
					Analytics.OnBuyGauntletKey(SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.gemCost);

				// Get the time stamp of when the attempt was entered from the server. This is so that we know to not consider attempts before that time when assigning a gauntlet bonus reward for beating a floor faster than the server time bonus
				JArray json = response as JArray;
				// Expects the reply as a JArray whose first element holds a resp object;
				// time_stamp is optional.
				JObject resp = json[0]["resp"] as JObject;

				JToken value = null;
				if(resp.TryGetValue("time_stamp", out value))
				{
					CurrentAttempt.timeStamp = (long)resp["time_stamp"];
				}

				return true;
			};

			Singleton<CommandManager>.Instance.AddPacket(packet);
		}

		// Both paths clear the reward managers and re-add the run's accumulated rewards as
		// pending, so the in-run view starts from what has been earned so far.
		PreviousRoomIdx = CurrentAttempt.roomIdx;
		lastAccumulatedRewards.Clear();
		Singleton<ReceivedRewardsManager>.Instance.Clear();
		Singleton<PendingRewardsManager>.Instance.Clear();
		ProcessRewards(CurrentAttempt.accumulatedRewards, CurrentAttempt.accumulatedRewardElements, true);

		// The dungeon and scene must be set, and the team built, before the crawl and the dungeon
		// are started.
		SetDungeonFlow();
		SetTeam();

		Singleton<FrontEnd>.Instance.StartDungeonCrawl();
		Singleton<DungeonFlow>.Instance.StartDungeon();

		Analytics.OnGauntletEnter(Singleton<GauntletUI>.Instance.IsAutoBattle());
	}

	public void BuyExtraAttempt()
	{
		if (!DO_ALLOW_BUY_KEYS)
		{
			Debug.LogError(LOG_PREFIX + "Buying keys is disabled!");
			return;
		}

		if (DO_DEBUG)
			Debug.Log(LOG_PREFIX + "Buy key attempt");

		// Gems are deducted locally and one key is added, which Enter(true) then spends. For
		// example, 0 keys become 1 and then drop back to 0.
		if (Singleton<Session>.Instance.Player.Gems >= SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.gemCost)
		{
			Singleton<Session>.Instance.Player.Gems -= SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.gemCost;
			Singleton<Session>.Instance.Player.TotalGemsSpent += SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.gemCost;
			attemptsLeft++;
			GauntletUI.SM.SendEvent("Back");
			Enter(true);
		}
		else
		{
			GauntletUI.SM.SendEvent("Back");

			// Without enough gems, the player is offered the gem shop and no attempt is started.
			Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>() { 
				new MessageBox.ButtonDataAction("FE_YES".Localise(), (MessageBox.ButtonData o) => { SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, Gauntlet.REWARDS_GROUP_KEY); }, MessageBox.ButtonData.ButtonType.Generic),
				new MessageBox.ButtonDataAction("FE_NO".Localise(), (MessageBox.ButtonData o) => { }, MessageBox.ButtonData.ButtonType.Cancel),
			}, null, null, null);
			return;
		} 
	}

	public void BuyRevive()
	{
		if (DO_DEBUG)
			Debug.Log(LOG_PREFIX + "OnClickedRevive");

		// A revive costs the current floor's gemCost and is refused, with a shop prompt, when the
		// player has fewer gems.
		if (Singleton<Session>.Instance.Player.Gems < CurrentAttemptFloor.gemCost)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>() { 
				new MessageBox.ButtonDataAction("FE_YES".Localise(), (MessageBox.ButtonData o) => { SingletonConfig<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, Gauntlet.REWARDS_GROUP_KEY); }, MessageBox.ButtonData.ButtonType.Generic),
				new MessageBox.ButtonDataAction("FE_NO".Localise(), (MessageBox.ButtonData o) => { }, MessageBox.ButtonData.ButtonType.Cancel),
			}, null, null, null);

			return;
		}

		Singleton<ConnectingUI>.Instance.Push();
		Singleton<Session>.Instance.Player.Gems -= CurrentAttemptFloor.gemCost;
		Singleton<Session>.Instance.Player.TotalGemsSpent += CurrentAttemptFloor.gemCost;

		// Revive the current attempt
		CurrentAttempt.state = AttemptState.InProgress;
		// Every archetype in the run is restored to full health; a null slot gets 0.
		CurrentAttempt.archetypeHealthValues.Clear();
		foreach (Archetype archetype in CurrentAttempt.archetypes)
			CurrentAttempt.archetypeHealthValues.Add(archetype != null ? archetype.Health : 0);

		// Pending rewards are rebuilt from the accumulated list so the view matches the run after
		// restarting.
		Singleton<PendingRewardsManager>.Instance.Clear();
		ProcessRewards(CurrentAttempt.accumulatedRewards, CurrentAttempt.accumulatedRewardElements, true);

		SetTeam();

		// Restart the dungeon
		int room_number = Singleton<DungeonFlow>.Instance.CurrentRoomNumber;
		bool is_auto = Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0;
		Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("Restart");
		Singleton<DungeonFlow>.Instance.PlayerTeam.ResetQueue();

		// The state is set to InProgress again after the restart, just before its persistence is
		// sent.
		CurrentAttempt.state = AttemptState.InProgress;
		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "gauntlet_revive";
		command.args.Add("attempt_data", CurrentAttempt.GetPersistence());

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = (object command_response) =>
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "Server  response: " + command_response);
			Singleton<ConnectingUI>.Instance.Pop();
			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);

		Analytics.OnGauntletEnter(is_auto);

		// Restarts at the room number captured above, not at the start of the floor.
		Singleton<DungeonFlow>.Instance.StartDungeon(room_number);
	}

	public void BankRewards()
	{
		// Only a run in progress can be banked.
		if (CurrentAttempt == null || !CurrentAttempt.IsInProgress)
			return;

		if (DO_DEBUG)
			Debug.Log(LOG_PREFIX + "OnBankRewards");
		Singleton<ConnectingUI>.Instance.Push();

		CommandManager.Command bank_command = new CommandManager.Command();
		bank_command.cmd = "gauntlet_bank";
		bank_command.args.Add("attempt_data", CurrentAttempt.GetPersistence());

		// Credits quests for rooms 0 through roomIdx - 1, e.g. roomIdx 3 reports rooms 0, 1 and 2.
		TriggerOnCollectedRewards(CurrentAttempt.floorIdx, 0, CurrentAttempt.roomIdx - 1);

		// Reset the attempt 
		CurrentAttempt.state = AttemptState.NotStarted;

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(bank_command);
		packet.validate = (object command_response) =>
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "Server  response: " + command_response);

			Singleton<ConnectingUI>.Instance.Pop();
			List<string> reward_ids;
			List<string> elements;
			GetResponseRewards(command_response, "rewards", out reward_ids, out elements);
			ProcessRewards(reward_ids, elements, false);

			Singleton<WorldMap>.Instance.OnGauntletTapped();

			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	public void ConfirmLose(string eventId, Action onComplete = null)
	{
		// If the attempt is not Lost, only the callback runs. CurrentAttempt must be non-null
		// here.
		if (CurrentAttempt.state != AttemptState.Lost)
		{
			if (onComplete != null)
				onComplete();
			return;
		}

		if (DO_DEBUG)
			Debug.Log(LOG_PREFIX + "ConfirmLose");

		if (onComplete != null)
			Singleton<ConnectingUI>.Instance.Push();

		CommandManager.Command lose_command = new CommandManager.Command();
		lose_command.cmd = "gauntlet_confirm_lose";
		// The command is built before the local reset to NotStarted below.
		lose_command.args.Add("attempt_data", CurrentAttempt.GetPersistence());

		CurrentAttempt.state = AttemptState.NotStarted;             // Reset our current attempt

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(lose_command);
		packet.validate = (object command_response) =>
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "Server  response: " + command_response);

			List<string> reward_ids;
			List<string> elements;
			GetResponseRewards(command_response, "rewards", out reward_ids, out elements);
			// Rewards from the reply are given as received, and the UI flag is set before
			// onComplete runs.
			ProcessRewards(reward_ids, elements, false);

			// Handle UI response
			GauntletRewardsReceivedUI.IS_CONSOLATION_REWARDS = true;
			if (onComplete != null)
			{
				Singleton<ConnectingUI>.Instance.Pop();
				onComplete();
			}

			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	public void SetDungeonFlow()
	{
		if (DO_DEBUG)
			Debug.Log(LOG_PREFIX + "SetDungeonFlow. FloorIdx [" + CurrFloorIdx + "]. RoomIdx [" + CurrentAttemptRoomIndex + "]. AttemptEvent exists? [" + (CurrentAttempt.AttemptEvent != null) + "]");
		DungeonBase room = CurrentAttemptRoom;
		Singleton<DungeonFlow>.Instance.Dungeon = room;
		// A room with overrideScene uses its own scene; otherwise the floor's scene is used.
		Singleton<DungeonFlow>.Instance.SceneName = room.overrideScene ? room.sceneName : CurrentAttemptFloor.sceneName;
		Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Gauntlet;
	}

	public void SetTeam()
	{
		// The party is capped at two members, e.g. a floor partySize of 3 still initialises 2.
		Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(Mathf.Min(CurrentAttemptFloor.partySize, 2));
		bool isAuto = false;
		// The auto flag comes from the gauntlet UI when it exists; otherwise from the team, which
		// Initialise has just run on.
		if (Singleton<GauntletUI>.Instance != null)
		{
			isAuto = Singleton<GauntletUI>.Instance.IsAutoBattle();
		}
		else
		{
			isAuto = Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0;
		}

		// Write out the team composition to our list of archetypes
		foreach (Archetype archetype in Archetypes)
		{
			// Only members with health left join, so members who fell in earlier rooms stay out.
			if (GetHealth(archetype) > 0)
			{
				Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(archetype, isAuto);
			}
		}

		// Set the prefs for autoplay
		PlayerPrefs.SetInt("AutoBattle" + Singleton<DungeonFlow>.Instance.GameMode.ToString(), isAuto ? 1 : 0);
		PlayerPrefs.Save();
	}

	public void OnArchetypeDeath(Combatant c)
	{
	}

	public void OnBeatWave(int wave)
	{
		int total_wave = wave;
		// Adds the given wave to the waves of rooms before roomIdx. With rooms of 3
		// and 4 waves, roomIdx 1 and wave 2, the total is 5.
		for (int i = 0; i < CurrentAttempt.roomIdx; ++i)
			total_wave += CurrentAttemptFloorRooms[i].GetRoomCount();

		// Quests receive the floor-wide wave count, and team health is then saved into the
		// attempt.
		SingletonConfig<QuestManager>.Instance.OnBeatGauntletWave(total_wave, CurrentAttempt.floorIdx);

		UpdateTeamHealth(Singleton<DungeonFlow>.Instance.PlayerTeam);
	}

	private void UpdateTeamHealth(CombatTeam playerTeam)
	{
		// Dead members store 0, members without a spawned combatant store full health, and others
		// store their current health. Each member's archetype must be in the attempt's list, or
		// the index of -1 throws.
		foreach (CombatTeamMember member in playerTeam.Members)
		{
			int curr_health = 0;
			if (member.CurrentState == CombatTeamMember.State.Dead)
				curr_health = 0;
			else if (member.Combatant == null)
				curr_health = member.Archetype.Health;
			else
				curr_health = member.Combatant.GetComponent<HealthComponent>().CurrentHealth;

			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "Setting archetype [" + member.Archetype + "] health to [" + curr_health + "/" + member.Archetype.Health + "]. State [" + member.CurrentState + "]. Combatant is null? [" + (member.Combatant == null) + "]");
			CurrentAttempt.archetypeHealthValues[CurrentAttempt.archetypes.IndexOf(member.Archetype)] = curr_health;
		}
	}

	public void ShowRewardsPopUp()
	{
		// The canvas is chosen from FrontEnd first, then Game, then any Canvas in the scene; with
		// none, no popup is made.
		Canvas canvas = null;
		if (FrontEnd.Instance)
		{
			canvas = FrontEnd.Instance.FrontEndCanvas;
		}
		else if (Game.Instance)
		{
			canvas = Game.Instance.MainCanvas;
		}
		else
		{
			canvas = GameObject.FindObjectOfType<Canvas>();
		}

		if (canvas == null)
		{
			return;
		}

		GameObject rewards_ui_go = Instantiate(rewardsUIPrefab);
		var rewardsUI = rewards_ui_go.GetComponent<GauntletRewardsReceivedUI>();

		if (rewardsUI == null)
			return;

		rewardsUI.large = true;
		rewardsUI.transform.SetParent(canvas.transform, false);
		// The UI is generated from the gauntlet received rewards before that group is cleared
		// below.
		rewardsUI.GenerateUI(REWARDS_GROUP_KEY);
		rewardsUI.SetupDismissButtons(() =>
		{
			Destroy(rewards_ui_go);

			// After dismissal, fusion opens when the player holds duplicate cards.
			if (CardFusionUI.Instance != null && Singleton<Session>.Instance.Player.Duplicates.Count > 0)
				CardFusionUI.Instance.OpenFusionUI(Singleton<Session>.Instance.Player.Duplicates);
		});

		Singleton<ReceivedRewardsManager>.Instance.Clear(Gauntlet.REWARDS_GROUP_KEY);
	}

	public void OnLose(Action action)
	{
		// Marked Lost locally first, so a quit before the reply leaves a Lost attempt that
		// ActivateUI later commits through ConfirmLose.
		CurrentAttempt.state = AttemptState.Lost;

		Singleton<ConnectingUI>.Instance.Push();
		UpdateTeamHealth(Singleton<DungeonFlow>.Instance.PlayerTeam);

		CommandManager.Command bank_command = new CommandManager.Command();
		bank_command.cmd = "gauntlet_lose";
		bank_command.args.Add("attempt_data", CurrentAttempt.GetPersistence());

		Singleton<ReceivedRewardsManager>.Instance.Clear(Gauntlet.REWARDS_GROUP_KEY);
		// Received gauntlet rewards are cleared and pending ones moved to previous before the lose
		// command is sent; action runs only after the reply.
		Singleton<PendingRewardsManager>.Instance.SetCurrentRewardsToPrevious();

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(bank_command);
		packet.validate = (object response) =>
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "Server  response: " + response);

			Singleton<ConnectingUI>.Instance.Pop();

			action();
			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);

		Analytics.OnGauntletLose();
	}

	public void NextDungeon()
	{
		if (Singleton<DungeonFlow>.Instance.Success)
		{
			// On success with no attempt, the flow state machine is sent Quit.
			if (CurrentAttempt == null)
			{
				// Go to win/lose screen
				// This is a hack. We have to get the stack machine to send a follow up event
				// because of how the sequence of dungeon flop and win loss is setup.
				Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
			}
			else
			{
				Singleton<DungeonFlow>.Instance.Dungeon = CurrentAttempt.room;
				// Uses the attempt's own event floor for the scene, matching the room
				// OnRoomComplete advanced to.
				Singleton<DungeonFlow>.Instance.SceneName = CurrentAttempt.room.overrideScene ? CurrentAttempt.room.sceneName : CurrentAttempt.AttemptEvent.floors[CurrentAttempt.floorIdx].sceneName;
				SetTeam();
				Singleton<DungeonFlow>.Instance.StartDungeon();
			}
		}
		else
		{
			// This was not a generated dungeon, check if there is a next dungeon...
			Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		}
	}

	public void OnRoomComplete(Action action)
	{
		if (DO_DEBUG)
			Debug.Log(LOG_PREFIX + "Room complete. RoomIdx [" + CurrentAttempt.roomIdx + "]");

		if(SingletonConfig<QuestManager>.Instance != null)
			SingletonConfig<QuestManager>.Instance.OnBeatGauntletRoom(CurrentAttemptRoomIndex, CurrentAttempt.floorIdx);

		// Go to the next dungeon
		DungeonBase currentDungeon = CurrentAttempt.room;
		// Advances to the next room; for a floor of 4 rooms, going from 3 to 4 selects the win
		// branch below.
		++CurrentAttempt.roomIdx;
		CurrRoomIdx = CurrentAttempt.roomIdx;

		Analytics.OnGauntletBeatRoom();
		if (SingletonConfig<QuestManager>.Instance != null)
		{
			int total_wave = 0;
			// Counts waves of every room up to and including the one just finished, e.g. rooms of
			// 3 and 4 waves with roomIdx now 2 give 7.
			for (int i = 0; i < CurrentAttempt.roomIdx; ++i)
				total_wave += CurrentAttemptFloorRooms[i].GetRoomCount();

			SingletonConfig<QuestManager>.Instance.OnBeatGauntletWave(total_wave, CurrentAttempt.floorIdx);
		}

		UpdateTeamHealth(Singleton<DungeonFlow>.Instance.PlayerTeam);

		Singleton<ConnectingUI>.Instance.Push();
		// Whichever reply arrives first, room complete or win, refreshes pending rewards and
		// clears this flag, so the refresh happens once per room.
		doNeedToUpdatePendingRewards = true;

		// Bank this rooms rewards
		CommandManager.Command bank_command = new CommandManager.Command();
		bank_command.cmd = "gauntlet_room_complete";
		bank_command.args.Add("attempt_data", CurrentAttempt.GetPersistence());

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(bank_command);
		packet.validate = (object command_response) =>
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "Server  response: " + command_response);

			if (doNeedToUpdatePendingRewards)
			{
				Singleton<PendingRewardsManager>.Instance.SetCurrentRewardsToPrevious();        // This will update the rewards view to reflect how many rewards are available

				List<string> reward_ids;
				List<string> elements;
				GetResponseRewards(command_response, "accumulated_rewards", out reward_ids, out elements);
				ProcessRewards(reward_ids, elements, true);

				doNeedToUpdatePendingRewards = false;
			}

			// The overlay is popped and action is called here only when rooms remain; after the
			// last room, the win reply does both.
			if (CurrentAttempt.roomIdx < CurrentAttemptFloorRooms.Count)
			{
				Singleton<ConnectingUI>.Instance.Pop();

				action();
			}

			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);

		// Determine if last room completed
		if (CurrentAttempt.roomIdx >= CurrentAttemptFloorRooms.Count)
		{
			// The attempt is held in a local so the win callback acts on this object even if
			// CurrentAttempt changes before the reply.
			var attempt = CurrentAttempt;
			attempt.state = AttemptState.Won;

			CommandManager.Command complete_command = new CommandManager.Command();
			complete_command.cmd = "gauntlet_win";
			complete_command.args.Add("attempt_data", attempt.GetPersistence());

			packet = new CommandManager.Packet();
			packet.commands.Add(complete_command);
			packet.validate = (object command_response) =>
			{
				if (DO_DEBUG)
					Debug.Log(LOG_PREFIX + "Server  response: " + command_response);

				List<string> reward_ids;
				List<string> elements;
				GetResponseRewards(command_response, "rewards", out reward_ids, out elements);
				ProcessRewards(reward_ids, elements, false);
				// If the room-complete reply has not refreshed pending rewards yet, they are
				// rebuilt from the win rewards without elements.
				if (doNeedToUpdatePendingRewards)
				{
					Singleton<PendingRewardsManager>.Instance.SetCurrentRewardsToPrevious();
					ProcessRewards(reward_ids, new List<string>(), true);
					doNeedToUpdatePendingRewards = false;
				}

				// Credits every room on the floor, 0 through roomIdx - 1.
				TriggerOnCollectedRewards(attempt.floorIdx, 0, attempt.roomIdx - 1);

				Singleton<ConnectingUI>.Instance.Pop();

				action();
				return true;
			};

			Singleton<CommandManager>.Instance.AddPacket(packet);

			Analytics.OnGauntletBeatFloor();
		}
	}

	// Start Room is inclusive, End Room is exclusive
	private void TriggerOnCollectedRewards(int floor, int startRoomIdx, int endRoomIdx)
	{
		if (SingletonConfig<QuestManager>.Instance == null)
			return;

		// We pay all rewards for rooms before the current room. We will pay for the current rooms reward once the player wins/confirms the reward
		for (int i = startRoomIdx; i < endRoomIdx + 1; i++)
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "TriggerOnCollectedRewards: Floor [" + floor + "]. Room [" + i + "]");

			SingletonConfig<QuestManager>.Instance.OnCollectGauntletReward(floor, i);
		}
	}

	/// <summary>
	/// Reads the first element's resp object. Rewards come from the given key and elements from
	/// elements; a missing array leaves its list empty. Both lists are paired by index in
	/// ProcessRewards.
	/// </summary>
	private void GetResponseRewards(object serverResponse, string rewardKey, out List<string> responseRewards, out List<string> elements)
	{
		responseRewards = new List<string>();
		elements = new List<string>();

		JArray json = serverResponse as JArray;
		JObject respJObj = json[0]["resp"] as JObject;
		JArray rewardsArr = respJObj[rewardKey] as JArray;

		if (rewardsArr != null)
		{
			foreach (var jtoken in rewardsArr)
			{
				responseRewards.Add(jtoken.ToString());
			}
		}

		JArray elemArr = respJObj["elements"] as JArray;
		if (elemArr != null)
		{
			foreach (var jtoken in elemArr)
			{
				elements.Add(jtoken.ToString());
			}
		}
	}

	public int GetHealth(Archetype a)
	{
		// Archetypes outside a run, or not in its snapshot, report full health.
		if (CurrentAttempt == null)
			return a.Health;

		if (!CurrentAttempt.archetypes.Contains(a))
			return a.Health;

		return CurrentAttempt.archetypeHealthValues[CurrentAttempt.archetypes.IndexOf(a)];
	}

	private Archetype NextArchetype
	{
		get
		{
			// Returns the first archetype in team order with health left, or null when all are at
			// 0.
			for (int idx = 0; idx < CurrentAttempt.archetypes.Count; ++idx)
				if (CurrentAttempt.archetypeHealthValues[idx] > 0)
					return CurrentAttempt.archetypes[idx];
			return null;
		}
	}

	public List<Archetype> Archetypes
	{
		get
		{
			// During an attempt, this is the run's team snapshot rather than the player's whole
			// roster.
			var result = Singleton<Session>.Instance.Player.Archetypes;

			if (CurrentAttempt != null)
				result = CurrentAttempt.archetypes;
			return result;
		}
	}

	public void DisplayResults()
	{
	}

	public void DisplayFailureRewards()
	{
		Singleton<ReceivedRewardsManager>.Instance.Clear(REWARDS_GROUP_KEY);
	}

	public void ChooseFloor(int floor, bool reset_floor = false)
	{
		// Also moves the current attempt to this floor. CurrFloorRewardsSpawned records the last
		// floor chosen.
		CurrFloorIdx = floor;

		if (CurrentAttempt != null)
			CurrentAttempt.floorIdx = CurrFloorIdx;

		if (CurrFloorRewardsSpawned == floor)
			return;

		CurrFloorRewardsSpawned = floor;
	}

	public void ResetAttempt(Action onComplete = null, bool doLocalOnly = false)
	{
		if (CurrentAttempt == null)
		{
			if (onComplete != null)
				onComplete();
			return;
		}

		// Returns the attempt to floor 0, room 0 and full health; doLocalOnly skips the server
		// reset.
		var attempt = CurrentAttempt;
		attempt.floorIdx = 0;
		attempt.roomIdx = 0;
		attempt.archetypeHealthValues.Clear();
		for (int a = 0; a < attempt.archetypes.Count; ++a)
		{
			attempt.archetypeHealthValues.Add(attempt.archetypes[a] != null ? attempt.archetypes[a].Health : 0);
		}
		attempt.state = AttemptState.NotStarted;


		if (doLocalOnly)
		{
			if (onComplete != null)
				onComplete();
			return;
		}

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "gauntlet_reset";
		// The server reset is keyed by event id alone; onComplete waits for the reply.
		command.args.Add("event", attempt.eventId);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = (object command_response) =>
		{
			if (DO_DEBUG)
				Debug.Log(LOG_PREFIX + "Server  response: " + command_response);

			if (onComplete != null)
				onComplete();
			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	private GameObject InstantiateUI(GameObject prefab)
	{
		Canvas canvas = null;
		// Uses the same canvas order as ShowRewardsPopUp and logs an error when none is found.
		if (FrontEnd.Instance)
		{
			canvas = FrontEnd.Instance.FrontEndCanvas;
		}
		else if (Game.Instance)
		{
			canvas = Game.Instance.MainCanvas;
		}
		else
		{
			canvas = GameObject.FindObjectOfType<Canvas>();
		}

		if (canvas == null)
		{
			Debug.LogError("Couldn't find canvas to put rewards ui into");
		}

		GameObject rewards_ui_go = Instantiate(prefab);
		rewards_ui_go.transform.SetParent(canvas.transform, false);

		return rewards_ui_go;
	}

	void ProcessRewards( List<string> rewardIds, List<string> elements, bool isPending )
	{
		for( int i = 0; i < rewardIds.Count; ++i )
		{
			// Each id is resolved as a config resource; anything not a Reward is handled as a
			// RandomRewardSet.
			var config_resource = SingletonConfig<ConfigResourceManager>.Instance.GetResource<ConfigResource>( rewardIds[i] );
			if( config_resource as Reward != null )
			{
				ProcessReward( config_resource as Reward, isPending );
			}
			else
			{
				// The element at the same index is paired with each reward; a missing one passes
				// an empty string.
				ProcessRandomRewardSet( config_resource as RandomRewardSet, (i < elements.Count) ? elements[i] : string.Empty, isPending );
			}
		}
	}

	void ProcessReward( Reward reward, bool isPending )
	{
		if (DO_DEBUG)
			Debug.Log(LOG_PREFIX + "Adding reward [" + reward.rewardType + " x " + reward.baseAmountOffset + "] to [" + (isPending? "PendingRewardsManager" : "ReceivedRewardsManager") + "]");

		// Received rewards are granted through Reward.GiveReward. Pending rewards are only
		// recorded, with crafting materials kept separate from other types.
		if (!isPending)
		{
			Reward.GiveReward(REWARDS_GROUP_KEY, reward.rewardType, reward.baseAmountOffset, reward.Id, gameObject, reward.craftingMaterial, false, true);
		}
		else
		{
			if (reward.rewardType == Reward.RewardType.CraftingMaterial)
			{
				Singleton<PendingRewardsManager>.Instance.AddCraftingMaterialReward(REWARDS_GROUP_KEY, reward.craftingMaterial, reward.baseAmountOffset);
			}
			else
			{
				Singleton<PendingRewardsManager>.Instance.AddReward(REWARDS_GROUP_KEY, reward.rewardType, reward.baseAmountOffset);
			}
		}
	}

	void ProcessRandomRewardSet( RandomRewardSet reward, string element, bool isPending )
	{
		if (DO_DEBUG)
			Debug.Log(LOG_PREFIX + "Adding reward [" + reward.RewardSet + " x " + reward.Quantity + "] to [" + (isPending? "PendingRewardsManager" : "ReceivedRewardsManager") + "]");

		if(reward.isGauntletElement)
		{
			// Enum.Parse is case-sensitive and throws ArgumentException for names outside
			// Card.ECardElement. Without an element, the event's single element or Fire is used.
			if(!string.IsNullOrEmpty(element))
				reward.Element = (Card.ECardElement)Enum.Parse(typeof(Card.ECardElement), element);
			else
				reward.Element = GetPendingCardElement();
		}

		switch( reward.RewardSet )
		{
			case RandomRewardSet.RewardSetType.EvolutionMaterial:
			case RandomRewardSet.RewardSetType.HeroRune:
			case RandomRewardSet.RewardSetType.HeroCrystal:
			{
				// All three set types resolve to a crafting material chosen by rarity and element.
				var craftingMaterial = Globals.GetCraftingMaterial(reward.Rarity, reward.Element);

				if (!isPending)
				{
					Reward.GiveReward(REWARDS_GROUP_KEY, Reward.RewardType.CraftingMaterial, reward.Quantity, reward.Id, null, craftingMaterial, false, true);
				}
				else
				{
					Singleton<PendingRewardsManager>.Instance.AddCraftingMaterialReward(REWARDS_GROUP_KEY, craftingMaterial, reward.Quantity);
				}
				break;
			}
			case RandomRewardSet.RewardSetType.BoosterCard:
			{
				var feederCard = Globals.GetFeederCard(reward.Rarity, reward.Element);

				if (!isPending)
				{
					// Received booster cards are added to the player and recorded as received
					// rewards with analytics; pending ones are only recorded.
					Singleton<Session>.Instance.Player.AddFeederCard(feederCard, false, reward.Quantity, false);
					Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward(REWARDS_GROUP_KEY, feederCard, reward.Quantity);
					Analytics.OnGiveFeederCardReward(feederCard, reward.Quantity, REWARDS_GROUP_KEY);
				}
				else
				{
					Singleton<PendingRewardsManager>.Instance.AddFeederCardReward(REWARDS_GROUP_KEY, feederCard, reward.Quantity);
				}
				break;
			}
			default:
			{
				Debug.LogError(LOG_PREFIX + "ProcessRandomRewardSet for reward set type [" + reward.RewardSet + "] has not been impliemnted!");
				break;
			}
		}
	}

	Card.ECardElement GetPendingCardElement()
	{
		// A single-element event yields its one element; otherwise this falls back to Fire.
		if (CurrentAttempt != null && CurrentAttempt.AttemptEvent != null && CurrentAttempt.AttemptEvent.GauntletNumElements == 1)
			return CurrentAttempt.AttemptEvent.GauntletElements[0];
		return Card.ECardElement.Fire;
	}
}
