/*
 * Client-side controller for guild war events. It holds config read from JSON (scoring tables,
 * intensity settings, costs and notification offsets) and the live event state that server data
 * refreshes. OnPulled turns a server dictionary into three event-object slots (active,
 * to-announce, previous), the current war, scores and countdowns, then reschedules local
 * notifications. Six countdowns registered in Start tick down; each treats -1 as idle and, on
 * reaching zero, tears down related UI and pulls fresh data. Battle end, sign-up, key purchases
 * and archetype requests or donations go out as CommandManager packets, while rankings,
 * leaderboards and winners use HTTP requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public partial class GuildWarController : SingletonConfig<GuildWarController>
{
    /// <summary>
    /// Slot ids for the three event properties. GetEventObjectManagementAction and
    /// CreateEventObjectIfNeeded switch on them to pick which property to read and write, and only
    /// these three values select a slot.
    /// </summary>
    private const int PREVIOUS_EVENT = 0;
    private const int ACTIVE_EVENT = 1;
    private const int EVENT_TO_ANNOUNCE = 2;

    #region CONFIG

	/// <summary>
	/// Lead time before the next event start for the announcement notification. OnPulled schedules
	/// it at SecondsToNextEventStart minus this value, and also subtracts it when timing the
	/// rewards notification.
	/// </summary>
	[JsonProperty]
	public long announcementSecondsBeforeEventStart;

	[JsonProperty]
	public int pointsForWinning;

	[JsonProperty]
	public int pointsForLosing = 0;

	[JsonProperty]
	public int pointsForDefensiveWin;

	[JsonProperty]
	public int guildWinBonusPointsPercentage;

    /// <summary>
    /// Extra points keyed by guild position, one row per position entry.
    /// </summary>
    [JsonProperty]
    public List<PointsNamedMember> namedGuildMemberBonusPoints;

	[JsonProperty]
	public List<PointsStrikes> strikesPointsLoss;

	[JsonProperty]
	public List<PointsHealth> healthBonusPoints;

	[JsonProperty]
	public List<PointsTurns> turnsBonusPoints;

	[JsonProperty]
	public List<PointsFameLevel> fameLevelPoints;

	/// <summary>
	/// Searched by GetIntensityProperties, which returns the first entry whose intensity matches.
	/// </summary>
	public List<IntensityProperties> eventIntensities;

	[JsonProperty]
	public int battleKeyGemsCost;

	[JsonProperty]
    public long archetypeRequestCooldown;

    [JsonProperty]
    public int maxArchetypeDonationsPerWar;

    [JsonProperty]
    public int useDonatedArchetypeKeyCost;

    [JsonProperty]
    public int battleKeyCost;

    /// <summary>
    /// Maps each card element to a single buff ability, so an element can have at most one static
    /// buff.
    /// </summary>
    [Serializable]
    public class ElementalAbilityDictionary : UDictionary<Card.ECardElement, ArchetypeAbility> { }

    /// <summary>
    /// Read from the JSON key "elementalBuffIds", with each value passed through
    /// ConfigResourceConverter. GetActiveEventStaticBuffs looks entries up by element.
    /// </summary>
    [Inspect, Expandable, JsonProperty("elementalBuffIds", ItemConverterType = typeof(ConfigResourceConverter)), ExportOnly]
	public ElementalAbilityDictionary elementalBuffs;

	[JsonProperty]
	public int minSpinsPerGuildMember;

	[JsonProperty]
	public int maxSpinsPerGuildMember;

	[JsonProperty]
	public int numSpinsContributedPerMember;

	/// <summary>
	/// Offset after an event starts for the "guild_wars_started" notification. Before the event,
	/// OnPulled adds it to the time to start. During the event's first stretch, it subtracts the
	/// elapsed event time from it.
	/// </summary>
	[JsonProperty]
	public long secondsAfterEventStartToNotify;

	/// <summary>
	/// Subtracted, together with announcementSecondsBeforeEventStart, from SecondsToNextEventStart
	/// to time the rewards notification.
	/// </summary>
	[JsonProperty]
	public long secondsBeforeNotifyingAboutRewards;

	/// <summary>
	/// Lead time before an event start for the "guild_wars_declare" notification. It is scheduled
	/// only while the start is at least this far away.
	/// </summary>
	[JsonProperty]
	public long secondsBeforeAskingAboutDeclaration;

	/// <summary>
	/// Lead time before an event start for the "guild_wars_event_starting_soon" notification.
	/// </summary>
	[JsonProperty]
	public long secondsBeforeStartOfEventNotify;

	/// <summary>
	/// Offset after a war starts for the "guild_wars_new_war_started" notification. During cooldown
	/// it is added to SecondsToNextWar; early in a war, the elapsed war time is subtracted from it.
	/// </summary>
	[JsonProperty]
	public long secondsAfterWarStartedToNotify;

	/// <summary>
	/// Lead time before the next war for the "new war starting soon" notification. It is scheduled
	/// only while SecondsToNextWar is strictly greater than this.
	/// </summary>
	[JsonProperty]
	public long secondsToNotifyAboutNextWar;

	/// <summary>
	/// Lead time before a war ends for the "guild_wars_war_ending" notification.
	/// </summary>
	[JsonProperty]
	public long secondsBeforeWarEndToNotify;

	/// <summary>
	/// Purchase cut-off read from a JSON key that differs from the field name. CanBuyBattleKeys is
	/// true only while SecondsToEndOfWar is strictly greater than it.
	/// </summary>
	[JsonProperty("secondsBeforeEndOfWarPurchasingNotPermitted")]
	public long secondsBeforeWarEndPurchasingNotPermitted;

	/// <summary>
	/// Dungeon reference resolved through ConfigResourceConverter.
	/// </summary>
	[JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
	public PVPDungeon dungeon;

	[JsonProperty]
	public string sceneName;

	[JsonProperty]
	public int partySize;

    /// <summary>
    /// Show the announcement with the guild war event every N sessions.
    /// </summary>
	public long showAnnouncementEveryNSessions;

	[JsonProperty]
	public int maxBattleLogEntries;

	[JsonProperty]
    public int maxDonationLogEntries;

    [JsonProperty]
    public int guildPointsResetInterval;

    /// <summary>
    /// Set by InstantiateEventPopUp. ShowEventPopUp drives it only when it is set, and the
    /// countdown handlers deactivate it when it is active. DeactivateEventPopUpAndRewardWheel
    /// dereferences it without a null check.
    /// </summary>
    private GuildWarEventPopUp eventPopUp;
    #endregion

	/// <summary>
	/// This and the four properties below describe only the most recent battle end. EndBattle's
	/// validate callback fills them, setting the brag flags to false and the brag scores to 0 when
	/// the response lacks the matching bonus key.
	/// </summary>
	[HideInInspector]
    public int currentBattlePlayerScore { get; private set; }

    [HideInInspector]
    public bool currentBattleDidCompleteBrag { get; private set; }

    [HideInInspector]
    public int currentBattleBragScore { get; private set; }

    [HideInInspector]
    public bool currentBattleDidUseBragCard { get; private set; }

    [HideInInspector]
    public int currentBattleBragCardScore { get; private set; }

    /// <summary>
    /// Each event slot holds either null or an instantiated copy of an event prefab parented under
    /// this controller. CreateEventObjectIfNeeded replaces a slot when the server sends a different
    /// id for it.
    /// </summary>
    public GuildWarEvent GuildWarEventToAnnounce { get; set; }

    public GuildWarEvent ActiveGuildWarEvent { get; set; }

    public GuildWarEvent PreviousGuildWarEvent { get; set; }

    /// <summary>
    /// Set together with CachedGuildWar by SetUpCurrentWar. OnPulled clears this one when the
    /// response has no current war but leaves CachedGuildWar, which EndBattle reads for the war id.
    /// </summary>
    public GuildWar CurrentGuildWar { get; set; }

    public GuildWar CachedGuildWar { get; set; }

    /// <summary>
    /// Countdowns use -1 for "not running". OnPulled loads them from the server and the Decrement
    /// handlers tick them down. SecondsToNextEventStart is loaded too, but no handler ticks it.
    /// </summary>
    public int SecondsToEventStart { get; set; }

    public int SecondsToEventEnd { get; set; }

    public int SecondsToEndOfWar { get; set; }

    public int SecondsToNextWar { get; set; }

    public int SecondsToAnnounceWinners { get; set; }

    public int SecondsToNextEventStart { get; set; }

	public bool SignedUp { get; set; }

	/// <summary>
	/// The guild's event rank, or -1 when the server sent none. OnPulled, GetLeaderboard and
	/// GetEventWinners all overwrite it.
	/// </summary>
	public long Rank { get; set; }

    /// <summary>
    /// -1 when the key is absent or its value is null.
    /// </summary>
    public long EventScore { get; set; }

    /// <summary>
    /// GetRankInfo uses this directly as an index into GuildMembersRanks; -1 means unknown.
    /// </summary>
    public int RankWithinGuild { get; set; }

    [Serializable]
    public class PointsNamedMember
    {
        public EGuildPosition position;

        public int extraPoints;
    }

	/// <summary>
	/// Config row pairing a strike count with the points to subtract.
	/// </summary>
	[Serializable]
	public class PointsStrikes
	{
		public int numStrikes;

		public int pointsToSubtract;
	}

	/// <summary>
	/// Config row pairing a minimum health percentage with extra points.
	/// </summary>
	[Serializable]
	public class PointsHealth
	{
		public int minHealthPercentage;

		public int extraPoints;
	}

	/// <summary>
	/// Config row pairing a maximum turn count with extra points.
	/// </summary>
	[Serializable]
	public class PointsTurns
	{
		public int maxNumTurns;

		public int extraPoints;
	}

	/// <summary>
	/// Config row for a fame-level range; above and hasMaxNumLevels both default to true.
	/// </summary>
	[Serializable]
	public class PointsFameLevel
	{
		public int minNumLevels;

		[Inspect("HasMaxNumLevels")]
		public int maxNumLevels;

		public bool above = true;

		public bool hasMaxNumLevels = true;

		public int points;

		/// <summary>
		/// Named by the Inspect attribute on maxNumLevels, so the inspector ties that field's
		/// display to hasMaxNumLevels.
		/// </summary>
		public bool HasMaxNumLevels()
		{
			return hasMaxNumLevels;
		}
	}

	public enum Intensity
	{
		Undefined, Low, Mid, High
	}

	/// <summary>
	/// Per-intensity war timing and battle key limits, selected with GetIntensityProperties.
	/// </summary>
	[Serializable]
	public class IntensityProperties
	{
		public Intensity intensity;
		public long warDurationSeconds;
		public long cooldownSeconds;
		public long eventDurationSeconds;
        public int maximumPurchasableBattleKeys;
		public int maximumBragBattleKeysAwardable;
		public int battleKeyRefillCount;
	}

    /// <summary>
    /// Battlelog entry data. Crest indices default to -1, dynamicMessage to null and the type to
    /// Battle.
    /// </summary>
    public class LogItemMessage
    {
        public enum MessageType {
            WarStart,
            ArchetypeRequest,
            Battle,
            Brag,
            BattleKeys,
            WarEnd
        };
        public MessageType messageType = MessageType.Battle;
        public string message = string.Empty;
        public int crest_bg = -1;
        public int crest_bgBorder = -1;
        public int crest_icon = -1;
        public Func<string> dynamicMessage = null;
        public long timestamp = 0;
        public GuildWar.GuildWarArchetypeRequest request = null;
    }

    /// <summary>
    /// Deserialized from the "ranks" arrays returned by GetGuildRank, GetOpponentGuildRank and
    /// GetEventWinners.
    /// </summary>
    public class GuildRankingEntry
    {
        public string id;
        public int rank;
        public string name;
        public int fameLevel;
        public EGuildPosition position;
        public int score;
        public int wins;
        public int losses;
        public int defensiveWins;
        public int remainingSpins;
        public int totalSpins;
    }

    public List<GuildRankingEntry> GuildMembersRanks { get; set; }

	public List<GuildRankingEntry> OpponentGuildMembersRanks { get; set; }

	/// <summary>
	/// Deserialized from the "leaderboardEntries" and "eventWinners" arrays.
	/// </summary>
	public class LeaderboardEntry
	{
		public string id;
		public string name;
		public int rank;
		public int score;
		public int wins;
		public int losses;
		public int crest_bg;
		public int crest_bgBorder;
		public int crest_icon;
	}

	public List<LeaderboardEntry> LeaderboardEntries { get; set; }

    public List<LeaderboardEntry> EventWinners { get; set; }

    /// <summary>
    /// Read from "playerScore" on each pull. GetRemainingSpins prefers it over the ranking entry,
    /// and OnSpinPerformed decrements it locally between pulls.
    /// </summary>
    public GuildWar.GuildWarGuildMemberScore PlayerScore { get; set; }

    public int NumSignedUpGuilds { get; set; }

    /// <summary>
    /// Archetype request cooldown in seconds. RequestArchetype refuses while it is positive and
    /// resets it to archetypeRequestCooldown after a successful request.
    /// </summary>
    public int SecondsToNextArchetypeRequest { get; set; }

    /// <summary>
    /// OnPulled replaces this list on every pull. RequestArchetype adds to it and DonateArchetype
    /// fills in entries between pulls.
    /// </summary>
    public List<GuildWar.GuildWarArchetypeRequest> ArchetypeRequests { get; set; }

    /// <summary>
    /// Player object built from the server's "donor" data and parented under this controller.
    /// DonorId records which id it was built for, so OnPulled can tell when the donor has changed.
    /// </summary>
    public Player Donor { get; set; }

    public string DonorId { get; set; }

    /// <summary>
    /// Set once the session-number announcement has been shown, so PresentPeriodicAnnouncement does
    /// not repeat it.
    /// </summary>
    private bool HasShownPeriodicAnnouncement { get; set; }

	public string EventBragId
	{
		get
		{
			// Empty string when no event is active; otherwise the id of the active event's brag.
			// EndBattle uses it to check and report brag completion.
			return ActiveGuildWarEvent == null ? string.Empty : ActiveGuildWarEvent.eventBrag.Id;
		}
	}

    public bool CanBuyBattleKeys
    {
        get
        {
            // Example: with a cut-off of 300, 301 seconds left allows purchases and 300 does not.
            // The idle value -1 allows them only if the cut-off is below -1.
            return SecondsToEndOfWar > secondsBeforeWarEndPurchasingNotPermitted;
        }
    }

    public GuildWarController() { }

	protected override string configType
	{
		get
		{
			return "GuildWarConfig";
		}
	}

    /// <summary>
    /// Linear scan that returns the first match, so later duplicates are ignored. Returns null when
    /// no entry matches.
    /// </summary>
    public IntensityProperties GetIntensityProperties(Intensity intensity)
    {
        foreach (IntensityProperties properties in eventIntensities)
        {
            if (properties.intensity.Equals(intensity))
            {
                return properties;
            }
        }
        return null;
    }
		
	/// <summary>
	/// Calls the base Awake first, then resets all state. Countdowns start at -1 so the tick
	/// handlers ignore them until a pull loads real values. ArchetypeRequests starts as an empty
	/// list so Find calls work before the first pull.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		GuildWarEventToAnnounce = null;
		ActiveGuildWarEvent = null;
		PreviousGuildWarEvent = null;
		CurrentGuildWar = null;
		CachedGuildWar = null;
		SecondsToEventStart = -1;
		SecondsToEventEnd = -1;
		SecondsToEndOfWar = -1;
		SecondsToNextWar = -1;
		SecondsToAnnounceWinners = -1;
		SignedUp = false;
		Rank = -1;
		EventScore = -1;
		RankWithinGuild = -1;
		GuildMembersRanks = null;
		LeaderboardEntries = null;
        EventWinners = null;
        PlayerScore = null;
        NumSignedUpGuilds = 0;
        SecondsToNextArchetypeRequest = -1;
        ArchetypeRequests = new List<GuildWar.GuildWarArchetypeRequest>();
        Donor = null;
        DonorId = null;
        RewardsUIInstance = null;
        RewardWheelUIInstance = null;
	}

	public bool IsValidGameMode(DungeonFlow.EGameMode gameMode)
	{
		return gameMode == DungeonFlow.EGameMode.GuildWarBattle;
	}

	/// <summary>
	/// Uses the active event's element, so ActiveGuildWarEvent must be non-null here.
	/// </summary>
	public List<ArchetypeAbility> GetActiveEventStaticBuffs()
	{
		return GetActiveEventStaticBuffs(ActiveGuildWarEvent.eventElement);
	}

    /// <summary>
    /// Returns a fresh list holding zero or one ability, because the dictionary stores one buff per
    /// element.
    /// </summary>
    public List<ArchetypeAbility> GetActiveEventStaticBuffs(Card.ECardElement element)
    {
        List<ArchetypeAbility> buffs = new List<ArchetypeAbility>();
        if(elementalBuffs.ContainsKey(element))
        {
            buffs.Add(elementalBuffs[element]);
        }
        return buffs;
    }

    /// <summary>
    /// Changes local counters only; no command is sent. After a successful battle end, EndBattle
    /// calls this and then overwrites BattleKeys with the server's count, so only the
    /// TotalBattleKeysSpent increment survives.
    /// </summary>
    public void SpendBattleKeyOnClient()
	{
		Session.Instance.Player.BattleKeys--;
		Session.Instance.Player.TotalBattleKeysSpent++;
	}

	/// <summary>
	/// Charges gems and adds keys locally before the command is queued. The validate callback then
	/// compares the server's cost with the local one. Example: count 3 at battleKeyGemsCost 10
	/// needs 30 gems; with 25 gems the shop prompt appears and nothing changes.
	/// </summary>
	public void PurchaseBattleKeys(int count = 1)
	{
        int cost = battleKeyGemsCost * count;
		if (Session.Instance.Player.Gems >= cost)
		{
			Session.Instance.Player.Gems -= cost;
			Session.Instance.Player.TotalGemsSpent += cost;
			Session.Instance.Player.BattleKeys += count;
			Session.Instance.Player.BattleKeysPurchasedDuringCurrentWar += count;
			Session.Instance.Player.TotalBattleKeysBought += count;
			CommandManager.Command c = new CommandManager.Command
			{
				cmd = "purchase_battle_keys",
				args = new Dictionary<string, object>{
					{ "count", count }
				}
			};
			// Balanced by the Pop inside the validate callback.
			ConnectingUI.Instance.Push();
			CommandManager.Packet p = new CommandManager.Packet();
			p.commands.Add(c);
			p.validate = (response) =>
			{
				Debug.Log("Server response: " + response);
				JArray a = response as JArray;
				// Expects a JArray whose first element's "resp" object carries an integer "cost".
				JObject resp = a[0]["resp"] as JObject;
				int serverCost = (int)resp["cost"];
                if (serverCost != cost)
                {
                    Debug.Log("Expected: " + cost + ", Server: " + serverCost);
                }
				Analytics.OnGuildWarBuyKeys(count, cost);
				ConnectingUI.Instance.Pop();
				// The key-purchase coroutine runs only while the guild war UI is active.
				if (GuildWarUI.Instance && GuildWarUI.Instance.IsActive())
				{
					StartCoroutine(GuildWarUI.Instance.OnKeysPurchased());
				}
                // The callback's result is true only when the server charged the same cost the
                // client deducted.
                return serverCost == cost;
            };
			CommandManager.Instance.AddPacket(p);
		}
		else
		{
			// On the insufficient-gems path, Yes opens the shop on the gems filter from
			// "main_area" and No does nothing.
			MessageBoxManager.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false,
				new List<MessageBox.ButtonData>()
			{
					new MessageBox.ButtonDataAction("FE_YES".Localise(), (o) =>
					{
						Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "main_area");
					}),
					new MessageBox.ButtonDataAction("FE_NO".Localise(), (o) => {

					}, MessageBox.ButtonData.ButtonType.Cancel)
				}
			);
		}
	}

	/// <summary>
	/// Adds a RealtimeManager to this GameObject and registers each countdown handler with it.
	/// Every handler takes the number of seconds to subtract.
	/// </summary>
	private void Start()
	{
        RealtimeManager realtimeManager = gameObject.AddComponent<RealtimeManager>();
        realtimeManager.Add(DecrementSecondsToEventStart);
        realtimeManager.Add(DecrementSecondsToEventEnd);
        realtimeManager.Add(DecrementSecondsToEndOfWar);
        realtimeManager.Add(DecrementSecondsToNextWar);
        realtimeManager.Add(DecrementSecondsToAnnounceWinners);
        realtimeManager.Add(DecrementSecondsToNextArchetypeRequest);
    }

    /// <summary>
    /// Every countdown handler follows the same pattern. An idle value of -1 returns at once. A
    /// positive value is reduced, and when it reaches zero or below it is set back to -1 before a
    /// refresh runs. A value of exactly 0 matches neither branch and stays 0.
    /// </summary>
    private void DecrementSecondsToNextArchetypeRequest(int seconds)
    {
        if (SecondsToNextArchetypeRequest == -1)
        {
            return;
        }
        if (SecondsToNextArchetypeRequest > 0)
        {
            SecondsToNextArchetypeRequest -= seconds;
            if (SecondsToNextArchetypeRequest <= 0)
            {
                // Marks the countdown idle; the following pull supplies its next value. The
                // refresh is a full Pull while the guild war UI is open, and PullEventData
                // otherwise.
                SecondsToNextArchetypeRequest = -1;
                if (GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive())
                {
                    Pull(null);
                }
                else
                {
                    PullEventData();
                }
            }
        }
    }

    /// <summary>
    /// At event start this resets the side-button title, closes the event pop-up, destroys both
    /// reward UIs, then refreshes.
    /// </summary>
    private void DecrementSecondsToEventStart(int seconds)
	{
		if (SecondsToEventStart == -1)
		{
			return;
		}
		if (SecondsToEventStart > 0)
		{
			SecondsToEventStart -= seconds;
			if (SecondsToEventStart <= 0)
			{
				SecondsToEventStart = -1;
				if (FrontEnd.Instance != null && FrontEnd.Instance.guildWarsButtonTitle != null)
				{
					FrontEnd.Instance.guildWarsButtonTitle.text = "GUILD_WARS_TITLE".Localise();
				}
				if (eventPopUp != null && eventPopUp.Active)
				{
					eventPopUp.Deactivate();
				}
				if (RewardsUIInstance != null)
				{
					GameObject.Destroy(RewardsUIInstance.gameObject);
				}
				if (RewardWheelUIInstance != null)
				{
					GameObject.Destroy(RewardWheelUIInstance.gameObject);
				}
				if (GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive())
				{
					Pull(null);
				}
				else
				{
					PullEventData();
				}
			}
		}
	}

	/// <summary>
	/// At event end this also deactivates the guild war UI. It always refreshes with PullEventData,
	/// whatever the UI state.
	/// </summary>
	private void DecrementSecondsToEventEnd(int seconds)
	{
		if (SecondsToEventEnd == -1)
		{
			return;
		}
		if (SecondsToEventEnd > 0)
		{
			SecondsToEventEnd -= seconds;
			if (SecondsToEventEnd <= 0)
			{
				if (GuildWarUI.Instance && GuildWarUI.Instance.IsActive())
				{
					GuildWarUI.Instance.Deactivate();
				}
				if (eventPopUp != null && eventPopUp.Active)
				{
					eventPopUp.Deactivate();
				}
				if (RewardsUIInstance != null)
				{
					GameObject.Destroy(RewardsUIInstance);
				}
				if (RewardWheelUIInstance != null)
				{
					GameObject.Destroy(RewardWheelUIInstance);
				}
				SecondsToEventEnd = -1;
				PullEventData();
			}
		}
	}

    /// <summary>
    /// At war end this destroys the battle keys pop-up, closes the archetype donation UI and
    /// notifies the UI, all before refreshing.
    /// </summary>
    private void DecrementSecondsToEndOfWar(int seconds)
	{
		if (SecondsToEndOfWar == -1)
		{
			return;
		}
		if (SecondsToEndOfWar > 0)
		{
			SecondsToEndOfWar -= seconds;
			if (SecondsToEndOfWar <= 0)
			{
				SecondsToEndOfWar = -1;
                if (BattleKeysPopupInstance != null)
                {
                    GameObject.Destroy(BattleKeysPopupInstance);
                }
                if (GuildWarUI.Instance != null)
                {
                    GuildWarUI.Instance.CloseArchetypeDonationUI();
                }
				if (GuildWarUI.Instance)
				{
					GuildWarUI.Instance.OnWarEnded();
				}
				if (GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive())
				{
					Pull(null);
				}
				else
				{
					PullEventData();
				}
            }
		}
	}

	/// <summary>
	/// The next war starting needs no UI teardown, only a refresh.
	/// </summary>
	private void DecrementSecondsToNextWar(int seconds)
	{
		if (SecondsToNextWar == -1)
		{
			return;
		}
		if (SecondsToNextWar > 0)
		{
			SecondsToNextWar -= seconds;
			if (SecondsToNextWar <= 0)
			{
				SecondsToNextWar = -1;
				if (GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive())
				{
					Pull(null);
				}
				else
				{
					PullEventData();
				}
			}
		}
	}

	/// <summary>
	/// When winners are due, this closes the event pop-up and both reward UIs, then refreshes.
	/// </summary>
	private void DecrementSecondsToAnnounceWinners(int seconds)
	{
		if (SecondsToAnnounceWinners == -1)
		{
			return;
		}
		if (SecondsToAnnounceWinners > 0)
		{
			SecondsToAnnounceWinners -= seconds;
			if (SecondsToAnnounceWinners <= 0)
			{
				SecondsToAnnounceWinners = -1;
				if (eventPopUp != null && eventPopUp.Active)
				{
					eventPopUp.Deactivate();
				}
				if (RewardsUIInstance != null)
				{
					GameObject.Destroy(RewardsUIInstance);
				}
				if (RewardWheelUIInstance != null)
				{
					GameObject.Destroy(RewardWheelUIInstance);
				}
				if (GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive())
				{
					Pull(null);
				}
				else
				{
					PullEventData();
				}
			}
		}
    }

    /// <summary>
    /// Picks the front-end canvas, then the game's main canvas, then any Canvas in the scene.
    /// SetParent with false keeps the prefab's local position, rotation and scale relative to the
    /// canvas. Returns null without instantiating anything when no canvas exists.
    /// </summary>
    public GameObject InstantiateUI(GameObject prefab)
    {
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
            canvas = FindObjectOfType<Canvas>();
        }
        if (canvas)
        {
            GameObject go = Instantiate(prefab);
            go.transform.SetParent(canvas.transform, false);
            return go;
        }
        return null;
    }

	/// <summary>
	/// Reads the prefab from GuildWarUI.Instance, so that instance must exist. eventPopUp is left
	/// unchanged when no canvas is found.
	/// </summary>
	private void InstantiateEventPopUp()
	{
		GameObject go = InstantiateUI(GuildWarUI.Instance.EventPopUpPrefab);
		if (go)
		{
			eventPopUp = go.GetComponent<GuildWarEventPopUp>();
		}
	}

	private enum EventObjectManagementAction
	{
		None, Create, Destroy, Replace
	}

	/// <summary>
	/// Decision table by slot: a null new id with an existing event gives Destroy, and with no
	/// event gives None. An id with an empty slot gives Create. An id differing from the stored
	/// event's Id gives Replace, and the same id gives None. Example: the active slot holds "a" and
	/// the server sends "b", giving Replace.
	/// </summary>
	private EventObjectManagementAction GetEventObjectManagementAction(int target_id, string new_id)
	{
		GuildWarEvent old_event = null;
		EventObjectManagementAction managementResult = EventObjectManagementAction.None;
		switch (target_id)
		{
			case ACTIVE_EVENT:
				old_event = ActiveGuildWarEvent;
				break;
			case EVENT_TO_ANNOUNCE:
				old_event = GuildWarEventToAnnounce;
				break;
			case PREVIOUS_EVENT:
				old_event = PreviousGuildWarEvent;
				break;
		}
		if (new_id == null)
		{
			if (old_event != null)
			{
				managementResult = EventObjectManagementAction.Destroy;
			}
		}
		else if (old_event == null)
		{
			managementResult = EventObjectManagementAction.Create;
		}
		else if (old_event.Id != new_id)
		{
			managementResult = EventObjectManagementAction.Replace;
		}
		return managementResult;
	}

	/// <summary>
	/// Applies the same decision as GetEventObjectManagementAction. It first destroys the old
	/// event's GameObject and clears the slot. If a new object is needed, it instantiates a copy of
	/// the loaded prefab under this controller, stores it and calls InstantiateRewards on it. If
	/// the resource or its reference is missing, the slot stays null.
	/// </summary>
	private void CreateEventObjectIfNeeded(int target_id, string new_id)
	{
		GuildWarEvent old_event = null;
		switch (target_id)
		{
			case ACTIVE_EVENT:
				old_event = ActiveGuildWarEvent;
				break;
			case EVENT_TO_ANNOUNCE:
				old_event = GuildWarEventToAnnounce;
				break;
			case PREVIOUS_EVENT:
				old_event = PreviousGuildWarEvent;
				break;
		}
		bool shouldDestroyOldEvent = false;
		bool shouldInstantiateNewEvent = false;
		if (new_id == null)
		{
			if (old_event != null)
			{
				shouldDestroyOldEvent = true;
			}
		}
		else if (old_event == null)
		{
			shouldInstantiateNewEvent = true;
		}
		else if (old_event.Id != new_id)
		{
			shouldDestroyOldEvent = true;
			shouldInstantiateNewEvent = true;
		}
		if (shouldDestroyOldEvent)
		{
			Destroy(old_event.gameObject);
			switch (target_id)
			{
				case ACTIVE_EVENT:
					// The chained assignment clears both the property and the local.
					old_event = ActiveGuildWarEvent = null;
					break;
				case EVENT_TO_ANNOUNCE:
					old_event = GuildWarEventToAnnounce = null;
					break;
				case PREVIOUS_EVENT:
					old_event = PreviousGuildWarEvent = null;
					break;
			}
		}
		if (shouldInstantiateNewEvent)
		{
			// OnPulled loads this id's resource before calling here, so the reference can be read
			// at once.
			OnDemandConfigResource eventResource = ConfigResourceManager.Instance.GetOnDemandResource<GuildWarEvent>(new_id);
			if (eventResource != null && eventResource.GetReference() != null)
			{
				GuildWarEvent newEvent = eventResource.GetReference().GetComponent<GuildWarEvent>();
				GameObject go = Instantiate(newEvent.gameObject);
				go.transform.SetParent(transform);
				switch (target_id)
				{
					case ACTIVE_EVENT:
						old_event = ActiveGuildWarEvent = go.GetComponent<GuildWarEvent>();
						break;
					case EVENT_TO_ANNOUNCE:
						old_event = GuildWarEventToAnnounce = go.GetComponent<GuildWarEvent>();
						break;
					case PREVIOUS_EVENT:
						old_event = PreviousGuildWarEvent = go.GetComponent<GuildWarEvent>();
						break;
				}
				// old_event points at the new copy through the chained assignment above, so
				// rewards are set up on the instance rather than on the prefab.
				old_event.InstantiateRewards();
			}
		}
	}

	/// <summary>
	/// Phase one loads only the event resources that will be created or replaced. Between loader
	/// updates it waits for the end of each frame. A failed update sends "DownloadFailed" to the
	/// session state machine and ends the coroutine, skipping everything below, including the
	/// action. Phase two swaps the event objects, copies fields from data, rebuilds the donor and
	/// reschedules or removes each local notification.
	/// </summary>
	private IEnumerator OnPulled(Dictionary<string, object> data, Action action, bool connecting_ui)
	{
		OnDemandReferenceLoader loader = new OnDemandReferenceLoader();
        // A missing key gives null, which later empties this slot.
        string activeEventId = data.ContainsKey("activeGuildWarEvent") ? data["activeGuildWarEvent"].ToString() : null;
        if (GetEventObjectManagementAction(ACTIVE_EVENT, activeEventId) == EventObjectManagementAction.Create ||
            GetEventObjectManagementAction(ACTIVE_EVENT, activeEventId) == EventObjectManagementAction.Replace)
        {
            OnDemandConfigResource activeGuildWar = ConfigResourceManager.Instance.GetOnDemandResource<GuildWarEvent>(activeEventId);
			if(activeGuildWar != null)
			{
				loader.AddReference(activeGuildWar, null);
			}
        }
        string eventToAnnounceId = data.ContainsKey("guildWarEventToAnnounce") ? data["guildWarEventToAnnounce"].ToString() : null;
        if (GetEventObjectManagementAction(EVENT_TO_ANNOUNCE, eventToAnnounceId) == EventObjectManagementAction.Create ||
			GetEventObjectManagementAction(EVENT_TO_ANNOUNCE, eventToAnnounceId) == EventObjectManagementAction.Replace)
		{
			OnDemandConfigResource eventToAnnounce = ConfigResourceManager.Instance.GetOnDemandResource<GuildWarEvent>(eventToAnnounceId);
			if(eventToAnnounce != null)
			{
				loader.AddReference(eventToAnnounce, null);
			}
		}
        string previousEventId = data.ContainsKey("previousGuildWarEvent") ? data["previousGuildWarEvent"].ToString() : null;
        if (GetEventObjectManagementAction(PREVIOUS_EVENT, previousEventId) == EventObjectManagementAction.Create ||
			GetEventObjectManagementAction(PREVIOUS_EVENT, previousEventId) == EventObjectManagementAction.Replace)
		{
			OnDemandConfigResource previousEvent = ConfigResourceManager.Instance.GetOnDemandResource<GuildWarEvent>(previousEventId);
			if(previousEvent != null)
			{
				loader.AddReference(previousEvent, null);
			}
		}

		loader.Load();
		bool loading_error = false;
		// Update returning false means loading failed; otherwise the loop checks HasLoaded and
		// yields one frame.
		while(!loader.HasLoaded)
		{
			if(loader.Update())
			{
				if(loader.HasLoaded)
				{
					break;
				}
				yield return new WaitForEndOfFrame();
			}
			else
			{
				Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
			    loading_error = true;
			    yield break;
			}
		}
		// Runs after loading and before brag registration and notification scheduling, which both
		// read the new ActiveGuildWarEvent.
		CreateEventObjectIfNeeded(ACTIVE_EVENT, activeEventId);
		CreateEventObjectIfNeeded(EVENT_TO_ANNOUNCE, eventToAnnounceId);
		CreateEventObjectIfNeeded(PREVIOUS_EVENT, previousEventId);

		if (ActiveGuildWarEvent != null && BragManager.Instance != null)
		{
			BragManager.Instance.RegisterBrag(ActiveGuildWarEvent.eventBrag);
		}

        if (data.ContainsKey("rank"))
        {
            Rank = Convert.ToInt64(data["rank"].ToString());
        }
        else
        {
            Rank = -1;
        }

        if (data.ContainsKey("eventScore") && data["eventScore"] != null)
        {
            EventScore = Convert.ToInt64(data["eventScore"].ToString());
        }
        else
        {
            EventScore = -1;
        }

        if (data.ContainsKey("currentWar"))
        {
            // When "currentWar" is present, "guilds", "members" and "scores" must be present as
            // well, or the dictionary indexer throws KeyNotFoundException.
            SetUpCurrentWar(data["currentWar"].ToString(), data["guilds"].ToString(), data["members"].ToString(), data["scores"].ToString());
        }
        else
        {
            CurrentGuildWar = null;
        }

        if (data.ContainsKey("signedUp"))
        {
            // The cast needs the stored value to be a boxed bool.
            SignedUp = (bool)data["signedUp"];
        }
        else
        {
            SignedUp = false;
        }

        // Both key counters are overwritten only when their keys are present; otherwise the local
        // values remain.
        if (data.ContainsKey("battleKeys"))
        {
            Session.Instance.Player.BattleKeys = System.Convert.ToInt32(data["battleKeys"]);
        }

        if (data.ContainsKey("battleKeysPurchasedCurrentWar"))
        {
            Session.Instance.Player.BattleKeysPurchasedDuringCurrentWar = System.Convert.ToInt32(data["battleKeysPurchasedCurrentWar"]);
        }

        if (data.ContainsKey("battleKeysAwardedCurrentBrag"))
        {
            // BragManager.Instance is dereferenced here without a check, unlike the brag
            // registration above.
            BragManager.Instance.TotalBattleKeysAwarded = System.Convert.ToInt32(data["battleKeysAwardedCurrentBrag"]);
        }
        else
        {
            BragManager.Instance.TotalBattleKeysAwarded = 0;
        }

        if (data.ContainsKey("playerScore"))
        {
            PlayerScore = JsonConvert.DeserializeObject<GuildWar.GuildWarGuildMemberScore>(data["playerScore"].ToString());
        }
        else
        {
            PlayerScore = null;
        }

        if (data.ContainsKey("numSignedUpGuilds"))
        {
            NumSignedUpGuilds = System.Convert.ToInt32(data["numSignedUpGuilds"]);
        }
        else
        {
            NumSignedUpGuilds = 0;
        }

        // Each countdown falls back to -1 when its key is absent, which stops the matching tick
        // handler.
        SecondsToEventStart = data.ContainsKey("secondsToEventStart") ? Convert.ToInt32(data["secondsToEventStart"]) : -1;
        SecondsToEventEnd = data.ContainsKey("secondsToEventEnd") ? Convert.ToInt32(data["secondsToEventEnd"]) : -1;
        SecondsToAnnounceWinners = data.ContainsKey("secondsToAnnounceWinners") ? Convert.ToInt32(data["secondsToAnnounceWinners"]) : -1;
        SecondsToNextEventStart = data.ContainsKey("secondsToNextEventStart") ? Convert.ToInt32(data["secondsToNextEventStart"]) : -1;
        SecondsToNextArchetypeRequest = data.ContainsKey("seconds_to_archetype_request") ? Convert.ToInt32(data["seconds_to_archetype_request"]) : -1;
        SecondsToEndOfWar = data.ContainsKey("secondsToEndOfWar") ? Convert.ToInt32(data["secondsToEndOfWar"]) : -1;
        SecondsToNextWar = data.ContainsKey("secondsToNextWar") ? Convert.ToInt32(data["secondsToNextWar"]) : -1;
        // A fresh list on every pull, so requests added locally by RequestArchetype remain only if
        // the server returns them.
        ArchetypeRequests = new List<GuildWar.GuildWarArchetypeRequest>();
        if (data.ContainsKey("archetype_requests"))
        {
            ArchetypeRequests = JsonConvert.DeserializeObject<List<GuildWar.GuildWarArchetypeRequest>>(data["archetype_requests"].ToString());
        }
        // A donor built for a different id is destroyed only while the guild war UI is closed. If
        // the UI is open, the old donor is kept and no new one is built on this pull. A new donor
        // needs both strings to be non-empty.
        if (data.ContainsKey("donor") && data.ContainsKey("donor_id"))
        {
            string donorId = data["donor_id"].ToString();
            if (Donor != null && DonorId != donorId)
            {
                if (GuildWarUI.Instance == null || !GuildWarUI.Instance.IsActive())
                {
                    Destroy(Donor.gameObject);
                    Donor = null;
                    DonorId = null;
                }
            }
            if (Donor == null && data["donor"].ToString() != string.Empty && data["donor_id"].ToString() != string.Empty)
            {
                GameObject go = Instantiate(Matchmaking.Instance.playerPrefab.gameObject);
                go.transform.SetParent(transform);
                // The coroutine waits here until deserialization finishes. Donor and DonorId are
                // assigned only afterwards, so they remain null while it runs.
                yield return go.GetComponent<Player>().Deserialize(data["donor"].ToString(), false);
                Donor = go.GetComponent<Player>();
                DonorId = donorId;
            }
        }
        else
        {
            if (Donor != null)
            {
                Destroy(Donor.gameObject);
            }
            Donor = null;
            DonorId = null;
        }
        // Overwritten only when present; the previous value stays otherwise.
        if (data.ContainsKey("guildForWarEvent"))
        {
            Session.Instance.Player.GuildForWarEvent = data["guildForWarEvent"].ToString();
        }

        // Example: SecondsToNextEventStart 7200 with a 3600 lead schedules the announcement 3600
        // seconds from now. It needs a previous or active event and a start at least the lead time
        // away; the -1 idle value fails the comparison for any non-negative lead.
        if ((PreviousGuildWarEvent != null || ActiveGuildWarEvent != null) && SecondsToNextEventStart >= announcementSecondsBeforeEventStart)
        {
            NotificationManager.Instance.AddLocalNotification("guild_wars_event_announce", "GW_NOTIFICATION_01".Localise(),
                DateTime.Now.AddSeconds(SecondsToNextEventStart - announcementSecondsBeforeEventStart));
        }
        else
        {
            NotificationManager.Instance.RemoveLocalNotification("guild_wars_event_announce");
        }

        // Prefers the next-event countdown and falls back to the current event's start. When both
        // are -1, the two notifications below are removed for any non-negative lead time.
        int secondsToGWEventStart = SecondsToNextEventStart != -1 ? SecondsToNextEventStart : SecondsToEventStart;
        if(secondsToGWEventStart >= secondsBeforeAskingAboutDeclaration)
        {
            NotificationManager.Instance.AddLocalNotification("guild_wars_declare", "GW_NOTIFICATION_03".Localise(), DateTime.Now.AddSeconds(secondsToGWEventStart - secondsBeforeAskingAboutDeclaration));
        }
        else
        {
            NotificationManager.Instance.RemoveLocalNotification("guild_wars_declare");
        }

        if (secondsToGWEventStart >= secondsBeforeStartOfEventNotify)
        {
            NotificationManager.Instance.AddLocalNotification("guild_wars_event_starting_soon", "GW_NOTIFICATION_04".Localise(), DateTime.Now.AddSeconds(secondsToGWEventStart - secondsBeforeStartOfEventNotify));
        }
        else
        {
            NotificationManager.Instance.RemoveLocalNotification("guild_wars_event_starting_soon");
        }

        // Example during an event: duration 86400, offset 600 and SecondsToEventEnd 86000 means
        // 400 seconds have passed. 86000 > 85800, so the notification fires in 600 - 400 = 200
        // seconds. With no active event and 1000 seconds to start, it fires in 1600. A result of 0
        // or less removes it.
        long secondsToGWStart = 0;
        if(ActiveGuildWarEvent != null)
        {
            int eventDuration = (int)ActiveGuildWarEvent.EventDurationSeconds;
            if (SecondsToEventEnd > eventDuration - secondsAfterEventStartToNotify)
            {
                secondsToGWStart = secondsAfterEventStartToNotify - (eventDuration - SecondsToEventEnd);
            }
        }
        else if(secondsToGWEventStart >= 0)
        {
            secondsToGWStart = secondsToGWEventStart + secondsAfterEventStartToNotify;
        }
        if (secondsToGWStart > 0)
        {
            NotificationManager.Instance.AddLocalNotification("guild_wars_started", "GW_NOTIFICATION_05".Localise(), DateTime.Now.AddSeconds(secondsToGWStart));
        }
        else
        {
            NotificationManager.Instance.RemoveLocalNotification("guild_wars_started");
        }

        // War-level notifications are handled only for a signed-up player in a guild while an
        // event is active; otherwise none of them is added or removed here.
        if (ActiveGuildWarEvent != null && SingletonConfig<GuildController>.Instance.PlayerGuild != null && SignedUp)
        {
            // Scheduled only if the next war starts before the event ends, so no reminder points
            // past the event.
            if (SecondsToNextWar > secondsToNotifyAboutNextWar &&
                SecondsToNextWar < SecondsToEventEnd)
            {
                NotificationManager.Instance.AddLocalNotification("guild_wars_new_war_starting_soon", "GW_NOTIFICATION_06".Localise(), DateTime.Now.AddSeconds(SecondsToNextWar - secondsToNotifyAboutNextWar));
            }
            else
            {
                NotificationManager.Instance.RemoveLocalNotification("guild_wars_new_war_starting_soon");
            }
            // Example mid-war: war duration 3600, offset 300 and SecondsToEndOfWar 3500 gives 100
            // seconds elapsed. 3500 > 3300, so the delay is 300 - 100 = 200. During cooldown the
            // delay is instead SecondsToNextWar plus the offset.
            if (IsCooldownTime() ||
                SecondsToEndOfWar > ActiveGuildWarEvent.warDurationSeconds - secondsAfterWarStartedToNotify)
            {
                long elapsedWarDuration = ActiveGuildWarEvent.warDurationSeconds - SecondsToEndOfWar;
                long delay = IsCooldownTime() ? (SecondsToNextWar + secondsAfterWarStartedToNotify) : (secondsAfterWarStartedToNotify - elapsedWarDuration);
                NotificationManager.Instance.AddLocalNotification("guild_wars_new_war_started",
                    "GW_NOTIFICATION_07".Localise(), DateTime.Now.AddSeconds(delay));
            }
            else
            {
                NotificationManager.Instance.RemoveLocalNotification("guild_wars_new_war_started");
            }

            if (SecondsToEndOfWar > secondsBeforeWarEndToNotify)
            {
                NotificationManager.Instance.AddLocalNotification("guild_wars_war_ending",
                    "GW_NOTIFICATION_08".Localise(), DateTime.Now.AddSeconds(SecondsToEndOfWar - secondsBeforeWarEndToNotify));
            }
            else
            {
                NotificationManager.Instance.RemoveLocalNotification("guild_wars_war_ending");
            }
            // Scheduled only when the cooldown ends before the war does and the player has no open
            // request, meaning one with no donor or no archetype yet.
            if (SecondsToNextArchetypeRequest > 0 &&
                SecondsToNextArchetypeRequest < SecondsToEndOfWar &&
                ArchetypeRequests.Find(x => x.requesterId == Session.Instance.PlayerId && (x.donorId == null || x.archetypeId == null)) == null)
            {
                NotificationManager.Instance.AddLocalNotification("guild_wars_archetype_request", 
                    "GW_NOTIFICATION_11".Localise(), DateTime.Now.AddSeconds(SecondsToNextArchetypeRequest));
            }
            else
            {
                NotificationManager.Instance.RemoveLocalNotification("guild_wars_archetype_request");
            }

            if (SecondsToNextEventStart >= 0)
            {
                // Example: next event in 10000 seconds with a 3600 announcement lead and a 1000
                // rewards lead gives a delay of 5400.
                long delay = SecondsToNextEventStart - announcementSecondsBeforeEventStart - secondsBeforeNotifyingAboutRewards;
                NotificationManager.Instance.AddLocalNotification("guild_wars_rewards", "GW_NOTIFICATION_12".Localise(), DateTime.Now.AddSeconds(delay));
            }
            else
            {
                NotificationManager.Instance.RemoveLocalNotification("guild_wars_rewards");
            }
        }

        // The battlelog is rebuilt only when the UI is active, crest icons are loaded and it is in
        // the "Battlelog" state.
        if (GuildWarUI.Instance && GuildWarUI.Instance.IsActive() && GuildWarUI.Instance.CrestIconsLoaded() &&
        	GuildWarUI.Instance.SM.CurrentState == "Battlelog")
        {
            GuildWarUI.Instance.SetupBattlelog();
        }
        // The Pop and the action run together, and only when an action was given and connecting_ui
        // is true.
        if(!loading_error && action != null && connecting_ui)
        {
			ConnectingUI.Instance.Pop();
            action();
        }
	}

    /// <summary>
    /// Calls the three-argument Pull with the event-data endpoint, no action and the connecting UI
    /// flag set.
    /// </summary>
    public void PullEventData()
    {
        Pull(string.Format("v1/guildwars/geteventdata?player={0}&sessionKey={1}", Session.Instance.PlayerId, 
            Session.Instance.SessionKey), null, true);
    }

    /// <summary>
    /// Calls the three-argument Pull with the general "get" endpoint, passing action and
    /// connecting_ui through.
    /// </summary>
    public void Pull(Action action = null, bool connecting_ui = true)
    {
        Pull(string.Format("v1/guildwars/get?player={0}&sessionKey={1}", Session.Instance.PlayerId,
            Session.Instance.SessionKey), action, connecting_ui);
    }

    /// <summary>
    /// Gates are checked in order: guilds unlocked, some event slot filled, no onboarding or card
    /// opening in progress, no fragments onboarding. A daily login calendar that can show takes
    /// priority over a running or upcoming event.
    /// </summary>
    public void PresentPeriodicAnnouncement()
    {
        if (SingletonConfig<GuildController>.Instance.IsUnlocked() == false)
        {
            return;
        }

        if (GuildWarEventToAnnounce == null && ActiveGuildWarEvent == null && PreviousGuildWarEvent == null)
        {
            Debug.Log("No active war event or guild war event to announce right now");
            return;
        }

        if ((EvoOnboardingUI.Instance != null && EvoOnboardingUI.Instance.PlayerCurrentlyOnOnboarding()) ||
            (CardOpeningUI.Instance && CardOpeningUI.Instance.SM.CurrentState != "Inactive"))
        {
            return;
        }

        if (Session.Instance.Player.PlayerCurrentlyOnFragmentsOnboarding())
        {
            return;
        }

        if ((SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent != null && SingletonConfig<GuildWarController>.Instance.SecondsToAnnounceWinners > 0) ||
            SingletonConfig<GuildWarController>.Instance.GuildWarEventToAnnounce != null)
        {
            if (DailyLoginUI.Instance != null && SingletonConfig<DailyLogin>.Instance.CanShowDailyLoginCalendar())
            {
                return;
            }
        }

        // Once winners have been announced (countdown idle) for a previous event, the pop-up shows
        // only while the player has spins left. This branch does not set
        // HasShownPeriodicAnnouncement, so it can show on every call.
        if (SingletonConfig<GuildWarController>.Instance.PreviousGuildWarEvent != null && SingletonConfig<GuildWarController>.Instance.SecondsToAnnounceWinners == -1)
        {
            if (GetRemainingSpins() > 0)
            {
                ShowEventPopUp();
            }
        }
        else if (!HasShownPeriodicAnnouncement && Session.Instance.SessionNumber % showAnnouncementEveryNSessions == 0)
        {
            // Example with N = 3: sessions 3, 6 and 9 qualify, and only the first qualifying call
            // shows the pop-up.
            ShowEventPopUp();
            HasShownPeriodicAnnouncement = true;
        }
    }

	/// <summary>
	/// Screen precedence: the main screen while an event runs or one is to be announced, then
	/// end-of-event while winners are pending, then the winners screen for a previous event.
	/// Requires eventPopUp to have been instantiated.
	/// </summary>
	public void ShowEventPopUp()
	{
        if(SingletonConfig<GuildController>.Instance.IsUnlocked() == false)
        {
            return;
        }

		if (GuildWarEventToAnnounce == null && ActiveGuildWarEvent == null && PreviousGuildWarEvent == null)
		{
			Debug.Log("No active or past war event or guild war event to announce right now");
		    return;
		}
		if (eventPopUp != null)
		{
		    if ((SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent != null && SingletonConfig<GuildWarController>.Instance.SecondsToEventEnd > 0) ||
                SingletonConfig<GuildWarController>.Instance.GuildWarEventToAnnounce != null)
			{
				eventPopUp.SM.SendEvent("ShowMainScreen");
			}
		    else if (SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent != null && SingletonConfig<GuildWarController>.Instance.SecondsToAnnounceWinners > 0)
		    {
                eventPopUp.SM.SendEvent("ShowEndOfEvent");
            }
            else if (SingletonConfig<GuildWarController>.Instance.PreviousGuildWarEvent != null)
            {
                eventPopUp.SM.SendEvent("ShowWinnersAnnounced");
            }
		    else
		    {
		        Debug.LogError("No announcement to show!");
		    }
		}
		else
		{
			Debug.LogError("Event Pop Up not instantiated!");
		}
	}

	/// <summary>
	/// Deserializes the war, its guilds, members per guild id and scores per guild id, then
	/// attaches each guild, its members and any scores to the matching participant. Returns false
	/// when the participant and guild counts differ.
	/// </summary>
	private bool SetUpCurrentWar(string guild_war, string guilds, string members, string scores)
	{
		// Both properties are assigned before the count check, so on a mismatch they hold the war
		// without guilds attached.
		CurrentGuildWar = CachedGuildWar = JsonConvert.DeserializeObject<GuildWar>(guild_war);
		List<Guild> g = JsonConvert.DeserializeObject<List<Guild>>(guilds);
        Dictionary<string, List<GuildMember>> m = JsonConvert.DeserializeObject<Dictionary<string, List<GuildMember>>>(members);
        Dictionary<string, Dictionary<string, GuildWar.GuildWarGuildMemberScore>> s = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, GuildWar.GuildWarGuildMemberScore>>>(scores);
		if (CurrentGuildWar.participants.Count != g.Count)
		{
			Debug.LogError("Mismatch between participants in war and " +
						   "number of guilds returned. Participants: " +
						   CurrentGuildWar.participants.Count + " Guilds: " + g.Count);
			return false;
		}
		for (int i = 0; i < g.Count; ++i)
		{
			foreach (GuildWar.GuildWarParticipant participant in CurrentGuildWar.participants)
			{
				if (g[i].id == participant.guildId)
				{
					participant.guild = g[i];
                    // The members dictionary must contain every matched guild id, or the indexer
                    // throws; scores are optional per guild.
                    participant.guild.SetMembers(m[participant.guildId]);
                    if (s.ContainsKey(participant.guildId))
                    {
                        participant.scores = s[participant.guildId];
                    }
                    break;
				}
			}
		}
		return true;
	}

    /// <summary>
    /// Opens the war UI only for a signed-up player.
    /// </summary>
    private void OpenGuildWarUI()
    {
        if (GuildWarUI.Instance && SignedUp)
        {
            GuildWarUI.Instance.SM.SendEvent("Activate");
        }
    }

	/// <summary>
	/// Pulls first, then opens the war UI for a signed-up player in a running event, or shows the
	/// event pop-up otherwise. The choice uses the state from before the pull.
	/// </summary>
	public void ShowBattlelog()
	{
        if (ThereIsAnActiveGuildWarEvent() && SignedUp)
        {
            Pull(OpenGuildWarUI);
        }
        else
        {
            Pull(ShowEventPopUp);
        }
    }

	/// <summary>
	/// True when guilds are unlocked and any of the three event slots is filled.
	/// </summary>
	public bool ShouldShowGuildWarsSideButton()
	{
		return SingletonConfig<GuildController>.Instance.IsUnlocked() &&
               (ActiveGuildWarEvent != null || GuildWarEventToAnnounce != null || PreviousGuildWarEvent != null);
	}

	/// <summary>
	/// An event object alone is not enough; its end countdown must still be positive.
	/// </summary>
	public bool ThereIsAnActiveGuildWarEvent()
	{
        return ActiveGuildWarEvent != null && SecondsToEventEnd > 0;
	}

    public bool ThereIsAPreviousGuildWarEvent()
    {
        return PreviousGuildWarEvent != null;
    }

	/// <summary>
	/// IsWarTime and IsCooldownTime both require a running event. Example: SecondsToEndOfWar 0 or
	/// -1 with SecondsToNextWar 500 is cooldown, while SecondsToEndOfWar 120 is war time.
	/// </summary>
	public bool IsWarTime()
	{
		if (!ThereIsAnActiveGuildWarEvent())
		{
			return false;
		}
		return SecondsToEndOfWar > 0;
    }

   	public bool IsCooldownTime()
    {
    	if (!ThereIsAnActiveGuildWarEvent())
    	{
    		return false;
    	}
    	return SecondsToEndOfWar <= 0 && SecondsToNextWar > 0;
    }

	/// <summary>
	/// Sends the battle result with team and brag details. On success it stores the bonuses and
	/// score, spends a key and syncs key and point counts from the server. It then records quests
	/// and analytics and pulls fresh data before running action.
	/// </summary>
	public void EndBattle(bool win, int health, int turns, Action action)
	{
        if (SingletonConfig<GuildController>.Instance.PlayerGuild == null)
        {
            Debug.LogError("GuildWarController - EndBattle: Player has left the Guild!!");
            return;
        }
		ConnectingUI.Instance.Push();
		CommandManager.Command c = new CommandManager.Command();
		c.cmd = "guild_war_battle_end";
		c.args.Add("guildId", SingletonConfig<GuildController>.Instance.PlayerGuild.id);
		c.args.Add("opponentId", SingletonConfig<GuildController>.Instance.opponentPlayer.playerId);
		c.args.Add("win", win);
		c.args.Add("health", health);
		c.args.Add("turns", turns);
		// CachedGuildWar supplies the id because a pull can clear CurrentGuildWar while the cached
		// war remains set.
		c.args.Add("war", CachedGuildWar.id);
        List<string> ownArchetypes = new List<string>();
        string donatedArchetype = null;
        // Archetypes owned by the session player are listed as own. Any other archetype counts as
        // donated, and if there are several, the last one wins.
        foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
	    {
            if(member.Archetype == null) { continue; }
            if(member.Archetype.GetComponentInParent<Player>() == Session.Instance.Player)
            {
                ownArchetypes.Add(member.Archetype.Id);
            }
            else
            {
                donatedArchetype = member.Archetype.Id;
            }
        }
        c.args.Add("own_archetypes", ownArchetypes);
        if (donatedArchetype != null)
        {
            c.args.Add("donated_archetype", donatedArchetype);
        }
		// The brag id is sent only if the brag was already completed when the battle ended.
		if (BragManager.Instance.IsBragCompleted(EventBragId))
		{
			c.args.Add("bragId", EventBragId);
		}
		CommandManager.Packet p = new CommandManager.Packet();
		p.commands.Add(c);
		p.validate = (response) =>
		{
			Debug.Log("Server  response: " + response);
			JArray a = response as JArray;
			JObject resp = a[0]["resp"] as JObject;
			if(resp != null)
			{

				// A present "resp" must carry a "success" boolean.
				bool success = (bool)resp["success"];
				if (success)
				{
					JToken braggCompleted;
					if (resp.TryGetValue("brag_bonus", out braggCompleted))
                    {
						currentBattleDidCompleteBrag = true;
						currentBattleBragScore = (int)braggCompleted;
					}
					else
                    {
						currentBattleDidCompleteBrag = false;
						currentBattleBragScore = 0;
					}
                    JToken usedBragCard;
                    if (resp.TryGetValue("brag_card_bonus", out usedBragCard))
                    {
                        currentBattleDidUseBragCard = true;
                        currentBattleBragCardScore = (int)usedBragCard;
                    }
                    else
                    {
                        currentBattleDidUseBragCard = false;
                        currentBattleBragCardScore = 0;
                    }
					currentBattlePlayerScore = (int)resp["score"];
					SpendBattleKeyOnClient();

                    JToken totalPointsEarned;
                    JToken pointsBalance;
                    if (resp.TryGetValue("totalGuildPointsEarned", out totalPointsEarned))
                    {
                        Debug.Log("totalGuildPointsEarned: " + (int)totalPointsEarned);
                        Session.Instance.Player.TotalGuildPointsEarned = (int)totalPointsEarned;
                    }
                    if (resp.TryGetValue("guildPointsBalance", out pointsBalance))
                    {
                        Debug.Log("guildPointsBalance: " + (int)pointsBalance);
                        Session.Instance.Player.GuildPointsBalance = (int)pointsBalance;
                    }
					Session.Instance.Player.BattleKeys = (int)resp["battleKeys"];

					if (BragManager.Instance.IsBragCompleted(EventBragId))
					{
						// Compares the stored total with the server's before overwriting it, so
						// WasAwardedBattleKey is true only when the total changed in this
						// response.
						BragManager.Instance.WasAwardedBattleKey = BragManager.Instance.TotalBattleKeysAwarded != (int)resp["totalAwarded"];
						BragManager.Instance.TotalBattleKeysAwarded = (int)resp["totalAwarded"];
					}
				}
				else
				{
					Debug.LogError("Couldn't end current battle!!");
				}
			}

			// Quest and analytics hooks run whether or not the server reported success, including
			// when "resp" was missing.
			if (win)
			{
				QuestManager.Instance.OnGuildWarBattleWin();
				Analytics.OnGuildWarBattleWin();
			}
			else
			{
				QuestManager.Instance.OnGuildWarBattleLose();
                Analytics.OnGuildWarBattleLose();
			}
			ConnectingUI.Instance.Pop();
            // Passing action to Pull makes the caller's continuation run after the refreshed data
            // is applied.
            Pull(action);
			return true;
		};
		CommandManager.Instance.SendImmediate(p);
	}

	/// <summary>
	/// Requires a guild. SignedUp becomes true and action runs only when the server reports
	/// success.
	/// </summary>
	public void EventSignUp(Action action = null)
	{
		if (SingletonConfig<GuildController>.Instance.PlayerGuild == null)
		{
			Debug.LogError("GuildWarController - Sign up: Can't sign up if player doesn't belong to a guild!!");
			return;
		}
		CommandManager.Command c = new CommandManager.Command();
		c.cmd = "guild_war_event_sign_up";
		c.args.Add("guildId", SingletonConfig<GuildController>.Instance.PlayerGuild.id);
		CommandManager.Packet p = new CommandManager.Packet();
		p.commands.Add(c);
		p.validate = (response) =>
		{
			Debug.Log("Server  response: " + response);
			JArray a = response as JArray;
			JObject resp = a[0]["resp"] as JObject;
			bool success = (bool)resp["success"];
			if (success)
			{
				SignedUp = true;
				if (action != null)
				{
					action();
				}
			}
			else
			{
				Debug.LogError("Couldn't sign up for the event!!");
			}
			return true;
		};
		CommandManager.Instance.SendImmediate(p);
	}

	/// <summary>
	/// OnWin and OnLose are thin wrappers that fix the win flag for EndBattle.
	/// </summary>
	public void OnWin(int health, int turns, Action action)
	{
		EndBattle(true, health, turns, action);
	}

	public void OnLose(int health, int turns, Action action)
	{
		EndBattle(false, health, turns, action);
	}

	/// <summary>
	/// Searches both participants' member lists, so the guilds must already be attached by
	/// SetUpCurrentWar. Returns null and logs an error when there is no war or no match.
	/// </summary>
	public Guild GetPlayerGuild(string player_id)
	{
		if (CurrentGuildWar == null)
		{
			Debug.LogError("Trying to get a player's guild when there's no current war");
			return null;
		}
		foreach (GuildWar.GuildWarParticipant participant in CurrentGuildWar.participants)
		{
			int index = participant.guild.members.FindIndex(x => x.playerId == player_id);
			if (index >= 0)
			{
				return participant.guild;
			}
		}
		Debug.LogError("Player doesn't belong to the your guild or the opponent's");
		return null;
	}

    /// <summary>
    /// The guild was found with the same player id predicate, so Find returns a member here.
    /// </summary>
    public string GetPlayerName(string player_id)
    {
        Guild guild = GetPlayerGuild(player_id);
        if (guild == null)
        {
            return string.Empty;
        }
        GuildMember member = guild.members.Find(x => x.playerId == player_id);
        return member.name;
    }

	/// <summary>
	/// Compares the player's guild size with the minimum of the event chosen by GetRelevantEvent;
	/// false with an error when there is no guild or no event.
	/// </summary>
	public bool GuildHasNumberOfPlayersRequired()
	{
        if(SingletonConfig<GuildController>.Instance.PlayerGuild == null)
        {
            Debug.LogError("Player doesn't belong to a guild!");
            return false;
        }
        GuildWarEvent relevantEvent = GetRelevantEvent();
        if (relevantEvent == null)
        {
            Debug.LogError("No active event or event to announce!");
            return false;
        }
        return SingletonConfig<GuildController>.Instance.PlayerGuild.members.Count >= relevantEvent.minPlayersGuild;
	}

	/// <summary>
	/// Precedence is active event, then the event to announce, then the previous event, which may
	/// itself be null.
	/// </summary>
	public GuildWarEvent GetRelevantEvent()
	{
		if (ActiveGuildWarEvent != null)
		{
			return ActiveGuildWarEvent;
		}
		if (GuildWarEventToAnnounce != null)
		{
			return GuildWarEventToAnnounce;
		}
		return PreviousGuildWarEvent;
	}

	public GameObject RewardsUIInstance { get; set; }

	public GameObject RewardWheelUIInstance { get; set; }

	/// <summary>
	/// Both reward UIs use InstantiateUI, so their instance properties are null when no canvas
	/// exists.
	/// </summary>
	public void InstantiateRewardsUI()
	{
		RewardsUIInstance = InstantiateUI(GuildWarUI.Instance.RewardsUIPrefab);
	}

	public GameObject InstantiateRewardWheelUI()
	{
		RewardWheelUIInstance = InstantiateUI(GuildWarUI.Instance.RewardWheelUIPrefab);
        return RewardWheelUIInstance;
	}

    public GameObject BattleKeysPopupInstance { get; set; }
	/// <summary>
	/// Starting rank for GetLeaderboard when it is not centred on the player's guild.
	/// </summary>
	public int LeaderboardRankToShow { get; set; }

	/// <summary>
	/// Fetches the player's guild member ranking. RankWithinGuild and GuildMembersRanks are reset
	/// to -1 and null when their keys are missing, and action runs after both are set.
	/// </summary>
	public void GetGuildRank(Action action = null)
	{
		string uri = string.Format("v1/guildwars/getmyguildmembersrange?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest finishedRequest, HTTPResponse response)
		{
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
            if (data.ContainsKey("rankWithinGuild"))
            {
                RankWithinGuild = Convert.ToInt32(data["rankWithinGuild"].ToString());
            }
            else
            {
                RankWithinGuild = -1;
            }
			if (data.ContainsKey("ranks"))
			{
				GuildMembersRanks = JsonConvert.DeserializeObject<List<GuildRankingEntry>>(data["ranks"].ToString());
			}
			else
			{
				GuildMembersRanks = null;
			}
			if (action != null)
			{
				action();
			}
		});
		SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request, true);
	}

	/// <summary>
	/// Fetches another guild's member ranking into OpponentGuildMembersRanks, setting it to null
	/// when the response has no "ranks".
	/// </summary>
	public void GetOpponentGuildRank(string guild_id, Action action = null)
	{
		string uri = string.Format("v1/guildwars/getguildmembersrange?player={0}&sessionKey={1}&guildId={2}", Session.Instance.PlayerId, Session.Instance.SessionKey, guild_id);
		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest finishedRequest, HTTPResponse response)
		{
			Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
			if (data.ContainsKey("ranks"))
			{
				OpponentGuildMembersRanks = JsonConvert.DeserializeObject<List<GuildRankingEntry>>(data["ranks"].ToString());
			}
			else
			{
				OpponentGuildMembersRanks = null;
			}
			if (action != null)
			{
				action();
			}
		});
		SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request, true);
	}

	/// <summary>
	/// Returns null unless RankWithinGuild is a valid index into the current ranking list. Example:
	/// RankWithinGuild 0 returns the first entry.
	/// </summary>
	public GuildRankingEntry GetRankInfo()
	{
		if(GuildMembersRanks != null && RankWithinGuild >= 0 && RankWithinGuild < GuildMembersRanks.Count)
		{
			return GuildMembersRanks[RankWithinGuild];
		}
		return null;
	}

	/// <summary>
	/// Prefers PlayerScore, then the ranking entry, and clamps negatives to 0. Example:
	/// numSpinsRemaining -2 yields 0, and with neither source available the result is 0.
	/// </summary>
	public int GetRemainingSpins()
	{
		if (PlayerScore != null)
        {
            return PlayerScore.numSpinsRemaining >= 0 ? PlayerScore.numSpinsRemaining : 0;
        }
        GuildRankingEntry rankInfo = GetRankInfo();
        if (rankInfo != null)
        {
            return rankInfo.remainingSpins >= 0 ? rankInfo.remainingSpins : 0;
        }
        return 0;
    }

	/// <summary>
	/// Only PlayerScore is decremented; without it the ranking-entry count stays as it was until
	/// the next fetch.
	/// </summary>
	public void OnSpinPerformed()
	{
		if(PlayerScore != null)
		{
			--PlayerScore.numSpinsRemaining;
		}
    }

	/// <summary>
	/// Returns null when there is no relevant event or Rank is -1. Otherwise it maps the rank, cast
	/// to int, to a tier and that tier to its rewards.
	/// </summary>
	public GuildWarEventRewardsTier GetGuildRewardsTier()
	{
        GuildWarEvent relevantEvent = GetRelevantEvent();
        if (relevantEvent != null && Rank != -1)
		{
            int tier = relevantEvent.GetTierForRank((int)Rank);
            return relevantEvent.GetRelevantRewardsTier(tier);
        }
		return null;
	}

	public int GetGuildRewardsTierNumber()
	{
		GuildWarEvent relevantEvent = GetRelevantEvent();
        if (relevantEvent != null && Rank != -1)
		{
            return relevantEvent.GetTierForRank((int)Rank);
        }
		return -1;
	}

	public GuildWarEventRewardsTier GetRewardsTier(int tier)
	{
		GuildWarEvent relevantEvent = GetRelevantEvent();
		if(relevantEvent)
		{
			return relevantEvent.GetRelevantRewardsTier(tier);
		}
		return null;
	}

	/// <summary>
	/// Requires GuildWarUI.Instance. Relative mode is dropped when the player has no war-event
	/// guild. Rank and LeaderboardEntries are replaced from the response before action runs.
	/// </summary>
	public void GetLeaderboard(int numLeaderboardEntries, bool relative_to_guild = false, Action action = null)
	{
		if (GuildWarUI.Instance == null)
		{
			Debug.LogError("GuildWarUI is not instantiated!");
			return;
		}
		if (relative_to_guild && Session.Instance.Player.GuildForWarEvent == null)
		{
			relative_to_guild = false;
		}
		int start = LeaderboardRankToShow;
		if (relative_to_guild)
		{
			// Relative requests use start -2 together with the rootGuild parameter below;
			// otherwise LeaderboardRankToShow is the start.
			start = -2;
		}
		string uri = string.Format("v1/guildwars/getrange?player={0}&sessionKey={1}&start={2}&count={3}", Session.Instance.PlayerId, Session.Instance.SessionKey, start, numLeaderboardEntries);
		if (relative_to_guild)
		{
			uri += "&rootGuild=" + Session.Instance.Player.GuildForWarEvent;
		}
		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest finishedRequest, HTTPResponse response)
		{
			Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
			if (data.ContainsKey("rank"))
			{
				Rank = Convert.ToInt64(data["rank"].ToString());
			}
			else
			{
				Rank = -1;
			}
			if (data.ContainsKey("leaderboardEntries"))
			{
				LeaderboardEntries = JsonConvert.DeserializeObject<List<LeaderboardEntry>>(data["leaderboardEntries"].ToString());
			}
			else
			{
				LeaderboardEntries = null;
			}
			if (action != null)
			{
				action();
			}
		});
		SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request, true);
	}

    /// <summary>
    /// Sends the quit command, including a donated archetype if one is in the team. No validate
    /// callback is attached.
    /// </summary>
    public void OnQuit()
    {
        CommandManager.Command c = new CommandManager.Command();
        c.cmd = "guid_war_battle_quit";
        string donatedArchetype = null;
        foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
        {
            if (member.Archetype == null) { continue; }
            if (member.Archetype.GetComponentInParent<Player>() != Session.Instance.Player)
            {
                donatedArchetype = member.Archetype.Id;
            }
        }
        if (donatedArchetype != null)
        {
            c.args.Add("donated_archetype", donatedArchetype);
        }
        CommandManager.Packet p = new CommandManager.Packet();
        p.commands.Add(c);
        CommandManager.Instance.SendImmediate(p);
    }

    #region Archetype donations
    /// <summary>
    /// Example: 3725 seconds becomes the TimeSpan 01:02:05, which is inserted into the localized
    /// wait message.
    /// </summary>
    private string NextRequestString()
    {
        TimeSpan t = new TimeSpan(0, 0, SecondsToNextArchetypeRequest);
        return string.Format("GW_REQUEST_HERO_DENIED_WAIT_REQUEST".Localise(), t);
    }

    /// <summary>
    /// Denials are checked in order: an open request, then a received hero not yet used, then the
    /// cooldown. The cooldown message is passed with the condition that the cooldown has run out.
    /// Otherwise the request is queued, and on success it is stored, the cooldown is reset and a
    /// battlelog entry is added.
    /// </summary>
    public void RequestArchetype()
    {
        if (ArchetypeRequests.Find(x => x.requesterId == Session.Instance.PlayerId && (x.donorId == null || x.archetypeId == null)) != null)
        {
            MessageBoxManager.Instance.Enqueue("GW_REQUEST_HERO_DENIED_ACTIVE_REQUEST".Localise(), true,
                new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
        }
        else if (ArchetypeRequests.Find(x => x.requesterId == Session.Instance.PlayerId && x.donorId != null && x.archetypeId != null && !x.used) != null)
        {
            MessageBoxManager.Instance.Enqueue("GW_REQUEST_HERO_DENIED_HAVE_HERO".Localise(), true,
                new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
        }
        else if (SecondsToNextArchetypeRequest > 0)
        {
            MessageBoxManager.Instance.Enqueue(NextRequestString, true, new List<MessageBox.ButtonData>() {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
                () => SecondsToNextArchetypeRequest <= 0);
        }
        else
        {
            CommandManager.Command c = new CommandManager.Command();
            c.cmd = "guild_war_request_archetype";
            CommandManager.Packet p = new CommandManager.Packet();
            p.commands.Add(c);
            p.validate = (response) =>
            {
                JArray a = response as JArray;
                JObject resp = a[0]["resp"] as JObject;
                bool success = (bool)resp["success"];
                if (success)
                {
                    GuildWar.GuildWarArchetypeRequest request = JsonConvert.DeserializeObject<GuildWar.GuildWarArchetypeRequest>(resp["request"].ToString());
                    ArchetypeRequests.Add(request);
                    // The long config value is cast to int to fit the countdown property.
                    SecondsToNextArchetypeRequest = (int)archetypeRequestCooldown;
                    if (GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive() && GuildWarUI.Instance.SM.CurrentState == "Battlelog")
                    {
                        int insert_location = 0;
                        GuildWarUI.Instance.AddArchetypeRequestLog(request, ref insert_location);
                    }
                }
                return true;
            };
            CommandManager.Instance.AddPacket(p);
        }
    }

    /// <summary>
    /// Archetype ids from every request this player has filled; the list is rebuilt on each read.
    /// </summary>
    public List<string> DonatedArchetypes
    {
        get
        {
            List<string> ret = new List<string>();
            List<GuildWar.GuildWarArchetypeRequest> my_donations =
                ArchetypeRequests.FindAll(x => x.donorId == Session.Instance.PlayerId);
            foreach (GuildWar.GuildWarArchetypeRequest request in my_donations)
            {
                ret.Add(request.archetypeId);
            }
            return ret;
        }
    }

    /// <summary>
    /// On success the server returns the request's timestamp. The matching local request gets this
    /// player as donor and the archetype id; if no local request matches, nothing changes until the
    /// next pull.
    /// </summary>
    public void DonateArchetype(string requester_id, string archetype_id)
    {
        CommandManager.Command c = new CommandManager.Command();
        c.cmd = "guild_war_donate_archetype";
        c.args.Add("requester", requester_id);
        c.args.Add("archetype", archetype_id);
        CommandManager.Packet p = new CommandManager.Packet();
        p.commands.Add(c);
        p.validate = (response) =>
        {
            JArray a = response as JArray;
            JObject resp = a[0]["resp"] as JObject;
            bool success = (bool)resp["success"];
            if (success)
            {
                long timestamp = (long)resp["request_timestamp"];
                GuildWar.GuildWarArchetypeRequest request = ArchetypeRequests.Find(x => x.timeStamp == timestamp);
                if(request != null)
                {
                    request.donorId = Session.Instance.PlayerId;
                    request.archetypeId = archetype_id;
                }
            }
            return true;
        };
        CommandManager.Instance.AddPacket(p);
    }

    #endregion
           

	/// <summary>
	/// Leaving is blocked for a signed-up player while an event awaits announcement or its winners
	/// are still pending.
	/// </summary>
	public bool LeavingGuildForbidden
	{
		get
		{
			return SingletonConfig<GuildWarController>.Instance.SignedUp
				&& (SingletonConfig<GuildWarController>.Instance.GuildWarEventToAnnounce != null || SingletonConfig<GuildWarController>.Instance.SecondsToAnnounceWinners > 0);
		}
	}

    /// <summary>
    /// Deleting the guild is blocked for a signed-up player while a previous event is held.
    /// </summary>
    public bool DeletingGuildForbidden
    {
        get
        {
            return SingletonConfig<GuildWarController>.Instance.SignedUp
                && SingletonConfig<GuildWarController>.Instance.PreviousGuildWarEvent != null;
        }
    }

	/// <summary>
	/// Position changes are blocked for a signed-up player while an event object is active.
	/// </summary>
	public bool ChangingMemberPositionForbidden
	{
		get
		{
			return SingletonConfig<GuildWarController>.Instance.SignedUp
				&& SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent != null;
		}
	}

	/// <summary>
	/// Guards against overlapping winners requests. It is cleared only in the response callback, so
	/// later calls return early until a response arrives.
	/// </summary>
	private bool pullingWinners = false;
	/// <summary>
	/// Requires GuildWarUI.Instance. Replaces Rank, EventWinners, RankWithinGuild and
	/// GuildMembersRanks from one response, resetting each when its key is absent, then runs
	/// action.
	/// </summary>
	public void GetEventWinners(Action action = null)
	{
		if (GuildWarUI.Instance == null)
		{
			Debug.LogError("GuildWarUI is not instantiated!");
			return;
		}
		if (pullingWinners)
		{
			return;
		}
		pullingWinners = true;
		ConnectingUI.Instance.Push();
		string uri = string.Format("v1/guildwars/getwinners?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, delegate (HTTPRequest finishedRequest, HTTPResponse response)
		{
			ConnectingUI.Instance.Pop();
			Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
			if (data.ContainsKey("rank"))
			{
				Rank = Convert.ToInt64(data["rank"].ToString());
			}
			else
			{
				Rank = -1;
			}
			if (data.ContainsKey("eventWinners"))
			{
				EventWinners = JsonConvert.DeserializeObject<List<LeaderboardEntry>>(data["eventWinners"].ToString());
			}
			else
			{
				EventWinners = null;
			}
			if (data.ContainsKey("rankWithinGuild"))
			{
				RankWithinGuild = Convert.ToInt32(data["rankWithinGuild"].ToString());
			}
			else
			{
				RankWithinGuild = -1;
			}
			if (data.ContainsKey("ranks"))
			{
				GuildMembersRanks = JsonConvert.DeserializeObject<List<GuildRankingEntry>>(data["ranks"].ToString());
			}
			else
			{
				GuildMembersRanks = null;
			}
			pullingWinners = false;
			if (action != null)
			{
				action();
			}
		});
		SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request, true);
	}

    public bool IsEventPopUpActive()
    {
        return this.eventPopUp != null && this.eventPopUp.Active;
    }

    /// <summary>
    /// Expects eventPopUp to be set; IsEventPopUpActive can be checked first.
    /// </summary>
    public void DeactivateEventPopUpAndRewardWheel()
    {
        this.eventPopUp.Deactivate();
        if (RewardWheelUIInstance != null)
        {
            GameObject.Destroy(RewardWheelUIInstance);
        }
    }
}
