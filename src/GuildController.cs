/*
 * Keeps the guild settings read from the "GuildConfig" JSON block, together with the client-side
 * state of the player's guild: the guild itself, three chat item lists, invitations and several
 * cooldown counters. Player actions such as joining, leaving, creating, inviting, donating,
 * kicking and promoting are queued as CommandManager packets. Each validate callback reads the
 * first command's "resp" object, and most successful actions publish a chat message with "pull"
 * data. When that message arrives, OnMessageReceived calls Pull for every member, so all clients
 * refresh. Lookups such as members, guild search and player search go out as HTTP GET requests
 * through HTTPRequestManager. Assigning PlayerGuild rebuilds or refreshes the chat item lists that
 * GuildUI draws while in its "Chat" state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System;
using HutongGames.PlayMaker;

/// <summary>
/// Guild Controller
/// Singleton for managing the player's current guild and any guild requests
/// This handles outgoing guild requests (for mostly booster cards)
/// but integrates with the message controller to show received messages
/// </summary>
public partial class GuildController : SingletonConfig<GuildController>
{
    /// <summary>
    /// Common base for the chat item wrappers below. Each subclass takes TimeStamp from the object
    /// it wraps, so messages and requests can be handled as one time-stamped kind.
    /// </summary>
    public abstract class ChatItemBase
    {
        public abstract long TimeStamp
        {
            get;
        }
    }

    /// <summary>
    /// Wraps a pulled chat message. The wrapper is what MessageChatItems holds and what the guild
    /// info view receives through AddChatItem.
    /// </summary>
    public class ChatItemMessage : ChatItemBase
    {
        Chat.Message message;

        public ChatItemMessage(Chat.Message m)
        {
            message = m;
        }

        public Chat.Message Message
        {
            get { return message; }
        }

        public override long TimeStamp
        {
            get { return message.timestamp; }
        }

        /// <summary>
        /// The GameObject that draws this message. It is not set in this class; OnMessageReceived
        /// destroys it when the item is trimmed beyond maxMessagesToShow.
        /// </summary>
        public GameObject ui
        {
            get;
            set;     
        }
    }
    
    /// <summary>
    /// Wraps a booster card request. TimeStamp is the request's chatTimeStamp, which
    /// RequestBoosters sets in milliseconds (server seconds × 1000).
    /// </summary>
    public class ChatItemBoosterRequest : ChatItemBase
    {
        GuildBoosterCardRequest request;

        public ChatItemBoosterRequest(GuildBoosterCardRequest r)
        {
            request = r;
        }

        public GuildBoosterCardRequest Request
        {
            get { return request; }
        }

        public override long TimeStamp
        {
            get { return request.chatTimeStamp; }
        }
    }

    /// <summary>
    /// Wraps a join request. RebuildChatItems and RefreshChatItems create these only for requests
    /// from players who are not already guild members.
    /// </summary>
    public class ChatItemJoinRequest : ChatItemBase
    {
        GuildJoinRequest request;

        public ChatItemJoinRequest(GuildJoinRequest req)
        {
            request = req;
        }

        public GuildJoinRequest Request
        {
            get { return request; }
        }

        public override long TimeStamp
        {
            get { return request.chatTimeStamp; }
        }
    }
        
    /// <summary>
    /// Name of the config type handed to the SingletonConfig base; the [JsonProperty] fields below
    /// are the values read for it.
    /// </summary>
    protected override string configType
    {
        get
        {
            return "GuildConfig";
        }
    }

    /// <summary>
    /// IsUnlocked compares this against the player's FameLevel. The lock message in ShowUI displays
    /// it plus one.
    /// </summary>
    [JsonProperty]
    public int fameLevelRequired;
    
    [JsonProperty]
    public int maximumSize;
    
    [JsonProperty]
    public int createGuildCost;
    
    /// <summary>
    /// Copied into SecondsToNextRequest after every RequestBoosters call. CanMakeRequest stays
    /// false until that counter reaches 0 or less.
    /// </summary>
    [JsonProperty]
    public int secondsBetweenBoosterCardRequests;
    
    [JsonProperty]
    public int numberOfBoostersToRequest;  

    [JsonProperty]
    public Card.ECardRarity maxGiftRarity;
    
    /// <summary>
    /// Gift points per rarity, indexed by the integer value of Card.ECardRarity; the converter maps
    /// a rarity-keyed JSON object onto this list. DonateBooster reads
    /// giftPointsPerRarity[(int)card.rarity], so there must be an entry for every rarity that can
    /// be donated.
    /// </summary>
    [AdvancedInspector.Collection(typeof(Card.ECardRarity))]
    [JsonProperty]
    [JsonConverter(typeof(ListToDictionaryConverter<Card.ECardRarity, int>))]
    public List<int> giftPointsPerRarity;
    
    /// <summary>
    /// Points a player spends to collect the bonus gift; CollectBonusGift subtracts this from the
    /// player's stored gift points.
    /// </summary>
    [JsonProperty]
    public int giftPointsRequiredForReward;

    [JsonProperty]
    public int messageAllExpirationInSeconds;

    [JsonProperty]
    public int activityTimeoutInSeconds;

    [JsonProperty]
    public int heartBeatPeriodInSeconds;
    
    /// <summary>
    /// Starting value of BoosterDonationsLeft in Awake. DonateBooster decrements that count once
    /// per donation.
    /// </summary>
    [JsonProperty]
    public int maxBoosterDonationsPerInterval;
    
    /// <summary>
    /// Starting value of SecondsToNextBoosterDonationsInterval in Awake.
    /// </summary>
    [JsonProperty]
    public int boosterDonationIntervalInSeconds;

    /// <summary>
    /// Cooldown that a successful MessageAll writes into SecondsToNextMessageAll.
    /// </summary>
    [JsonProperty]
    public int secondsBetweenMessageAll;

    [JsonProperty]
    public int giftPointsIntervalInSeconds;

    [JsonProperty]
    public int giftPointsIntervalWarningInSeconds;

    /// <summary>
    /// Upper bound on MessageChatItems. OnMessageReceived drops the oldest items, and destroys
    /// their UI, once the count exceeds this.
    /// </summary>
    [JsonProperty]
    public int maxMessagesToShow;

    [JsonProperty]
    public bool disableGuilds;

    [JsonProperty]
    public int joinRequestExpirationInSeconds;

    [JsonProperty]
    public int maxJoinRequests;

    #region PROPERTIES

    /// <summary>
    /// Guilds that have invited the player. DenyInvite removes from this list, HasInvites and
    /// ShouldShowMapAlert read it, and SetBlockInvites passes it to the GuildUI list.
    /// </summary>
    public List<Guild> GuildInvitations { get; private set; }
    public List<Guild> GuildsToJoin { get; private set; }

    /// <summary>
    /// State machine found on the same GameObject in Awake.
    /// </summary>
    StateMachine SM
    {
        get;
        set;
    }

    /// <summary>
    /// Counts down to the next allowed booster request. Any value of 0 or less lets CanMakeRequest
    /// return true.
    /// </summary>
    public int SecondsToNextRequest { get; set; }

    /// <summary>
    /// Filled from the heartbeat response and never lower than 1.
    /// </summary>
    public int ActiveMembers { get; set; }

    public int SecondsToNextBoosterDonationsInterval { get; set; }

    public int BoosterDonationsLeft { get; set; }

    public int SecondsToNextMessageAll { get; set; }
    
    public int SecondsToNextGiftPointsInterval { get; set; }

    /// <summary>
    /// Ids of guilds the player has asked to join. Because it is a HashSet, asking the same guild
    /// twice stores its id once.
    /// </summary>
    public HashSet<string> PlayerJoinRequests { get; set; }

    public int GiftCollections { get; set; }

    // Players for guild duels
    public Matchmaking.Opponent opponentPlayer { get; set; }
    /// <summary>
    /// Read only by GetOpponentElements, which uses the first element of each archetype that is
    /// set.
    /// </summary>
    public Archetype opponentArchetype1 { get; set; }
    public Archetype opponentArchetype2 { get; set; }

    Guild playerGuild;
    /// <summary>
    /// The setter handles three cases. Null clears all three chat lists. A first guild, or a guild
    /// with a different id, triggers RebuildChatItems, which also drops message history. The same
    /// id again triggers RefreshChatItems, which keeps messages and only rebuilds requests. For
    /// example, re-pulling guild "A" keeps its chat, but switching to guild "B" clears it.
    /// </summary>
    public Guild PlayerGuild
    {
        get { return playerGuild; }
        set
        {
            // The null branch calls Clear on the lists, so they must already exist; Awake creates
            // them before it assigns null.
            if (value == null)
            {
                playerGuild = value;
                MessageChatItems.Clear();
                BoosterRequestChatItems.Clear();
                JoinRequestChatItems.Clear();
            }
            else if (playerGuild == null || playerGuild.id != value.id)
            {
                playerGuild = value;
                RebuildChatItems();
            }
            else
            {
                playerGuild = value;
                RefreshChatItems();
            }

            // sort members by guild position
            if (playerGuild != null)
            {
                playerGuild.SortMembers();
                // The member list is redrawn only while GuildUI exists and its state machine is in
                // a state other than "Inactive".
                if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.SM.CurrentState != "Inactive")
                {
                    Singleton<GuildUI>.Instance.guildInfo.RebuildMemberList();
                }
            }
        }
    }

    /// <summary>
    /// The three chat item lists that GuildUI reads. They are created in Awake and refilled by the
    /// PlayerGuild setter, RebuildChatItems, RefreshChatItems and OnMessageReceived.
    /// </summary>
    public List<ChatItemMessage> MessageChatItems;
    public List<ChatItemBoosterRequest> BoosterRequestChatItems;
    public List<ChatItemJoinRequest> JoinRequestChatItems;
    #endregion

    /// <summary>
    /// One star sprite per EGuildPosition, edited in the inspector as a collection keyed by that
    /// enum.
    /// </summary>
    [AdvancedInspector.Collection(typeof(EGuildPosition))]
    public Sprite[] memberStars;

    #region GUILD WAR
    [JsonProperty, JsonConverter(typeof(ConfigResourceConverter))]
    public PVPDungeon dungeon;
    
    [JsonProperty]
    public string sceneName;
    
    [JsonProperty]
    public int partySize;
    #endregion

    /// <summary>
    /// Runs base.Awake first, then sets up state. The lists must be created before PlayerGuild =
    /// null because the setter clears them. Both the booster donation allowance and its interval
    /// start full, and the message-all cooldown starts at 0, so MessageAll is available at once.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        SM = GetComponent<StateMachine>();

        GuildInvitations = new List<Guild>();
        GuildsToJoin = new List<Guild>();
        MessageChatItems = new List<ChatItemMessage>();
        BoosterRequestChatItems = new List<ChatItemBoosterRequest>();
        JoinRequestChatItems = new List<ChatItemJoinRequest>();
        PlayerGuild = null;
        SecondsToNextBoosterDonationsInterval = boosterDonationIntervalInSeconds;
        BoosterDonationsLeft = maxBoosterDonationsPerInterval;
        // At 0, DecrementSecondsToNextMessageAll does nothing until a successful MessageAll sets a
        // cooldown.
        SecondsToNextMessageAll = 0;
        SecondsToNextGiftPointsInterval = SecondsToNextGiftPointsInterval;
        PlayerJoinRequests = new HashSet<string>();
        GiftCollections = 0;
    }

    void Start()
    {
    }

    /// <summary>
    /// Posts the player id and session key to the heartbeat endpoint, but only while a FrontEnd or
    /// Game instance exists. The reply's "active_guild_members" value becomes ActiveMembers.
    /// </summary>
    void HeartBeat()
    {
        if (Singleton<FrontEnd>.Instance != null || Game.Instance != null)
        {
            HTTPRequest heartbeat_request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri("v1/player/heartbeat")), HTTPMethods.Post, (request, response) =>
            {
                var data = JsonConvert.DeserializeObject<Dictionary<string, int>>(response.DataAsText);
                // Clamps the count to at least 1. A reply of 0 stores 1, and a reply of 7 stores
                // 7.
                ActiveMembers = Mathf.Max(data["active_guild_members"], 1);
            });

            heartbeat_request.AddField("player", Singleton<Session>.Instance.PlayerId);
            heartbeat_request.AddField("sessionKey", Singleton<Session>.Instance.SessionKey);
            SingletonConfig<HTTPRequestManager>.Instance.AddRequest(heartbeat_request);
        }
    }
    /// <summary>
    /// Subtracts elapsed seconds and calls Pull once the counter reaches zero or below. The guard
    /// also admits exactly 0, so a counter sitting at 0 is decremented once more and calls Pull
    /// again. Once the value is negative, counting stops.
    /// </summary>
    void DecrementSecondsToNextDonationsInterval(int seconds)
    {
        if (SecondsToNextBoosterDonationsInterval >= 0)
        {
            SecondsToNextBoosterDonationsInterval -= seconds;

            if (SecondsToNextBoosterDonationsInterval <= 0)
            {
                Pull(null);
            }
        }
    }

    /// <summary>
    /// Subtracts elapsed seconds, but only while the counter is positive. For example, 30 followed
    /// by three calls of 10 gives 20, 10 and then 0; Pull runs on the third call. After that the
    /// counter stays at 0, and further calls do nothing until RequestBoosters sets it again.
    /// </summary>
    void DecrementSecondsToNextRequest(int seconds)
    {
        if (SecondsToNextRequest > 0)
        {
            SecondsToNextRequest -= seconds;

            if (SecondsToNextRequest <= 0)
            {
                Pull(null);
            }
        }
    }

    /// <summary>
    /// Uses the same positive-only countdown as the request timer. A successful MessageAll starts
    /// it, and Pull runs when it reaches zero or below.
    /// </summary>
    void DecrementSecondsToNextMessageAll(int seconds)
    {
        if (SecondsToNextMessageAll > 0)
        {
            SecondsToNextMessageAll -= seconds;

            if (SecondsToNextMessageAll <= 0)
            {
                Pull(null);
            }
        }
    }

    /// <summary>
    /// Uses the same zero-inclusive guard as the donation interval. A counter at exactly 0 is
    /// decremented again and calls Pull; a negative counter stops.
    /// </summary>
    void DecrementSecondsToNextGiftPointsInterval(int seconds)
    {
        if (SecondsToNextGiftPointsInterval >= 0)
        {
            SecondsToNextGiftPointsInterval -= seconds;

            if (SecondsToNextGiftPointsInterval <= 0)
            {
                Pull(null);
            }
        }
    }

    // show the UI
    public void ShowUI()
    {
        // Make sure we have reached the fame level requirements
        if (!IsUnlocked())
        {

            // The lock text is formatted with fameLevelRequired + 1. A required value of 4 is
            // shown as 5, while IsUnlocked passes as soon as FameLevel reaches 4.
            Singleton<MessageBoxManager>.Instance.Enqueue(string.Format(StringExtension.Localise("GUILD_FAME_LOCK"), (fameLevelRequired + 1)), true, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
            }
            );
        }
        else if (Singleton<Session>.Instance.Player.Cheater)
        {
            // Players flagged as cheaters get a message box instead of the guild UI, even if they
            // are unlocked.
            Singleton<MessageBoxManager>.Instance.Enqueue(string.Format(StringExtension.Localise("SERVER_CHEATER_GUILD_LOCKED")), true, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
            }
            );
        }
        else
        {
            // Show the UI
            if (Singleton<GuildUI>.Instance)
            {
                // The UI opens only inside Pull's callback, so the guild chat join, the onboarding
                // "OpenGuild" event and GuildUI's "Activate" all come after guild data is pulled.
                // Without a GuildUI instance, nothing happens at all.
                Pull(() =>
                {
                    // Press send to guild chat, if we have a guild
                    if (PlayerGuild != null)
                        Chat.JoinGuildChat(PlayerGuild.id);

                    SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("OpenGuild");

                    Singleton<GuildUI>.Instance.SM.SendEvent("Activate");
                }, true);
            }
        }
    }

    /// <summary>
    /// Fetches the member list with a GET request and stores it through guild.SetMembers before
    /// calling on_pulled. ConnectingUI is pushed before the request and popped in the response
    /// callback, after on_pulled runs. A null guild returns at once and pushes nothing.
    /// </summary>
    public void PullGuildMembers(Guild guild, System.Action on_pulled)
    {
        if (guild != null)
        {
            Singleton<ConnectingUI>.Instance.Push();
            string request_uri = string.Format("v1/guild/getmembers?player={0}&sessionKey={1}&guild={2}", Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey, guild.id);
            HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(request_uri)), HTTPMethods.Get, (request_, response) =>
            {
                Debug.Log(response.DataAsText);

                var members = JsonConvert.DeserializeObject<List<GuildMember>>(response.DataAsText);
                if (guild != null)
                {
                    guild.SetMembers(members);

                    // call the callback
                    if (on_pulled != null)
                        on_pulled();
                }

                Singleton<ConnectingUI>.Instance.Pop();
            });
            SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request);
        }
    }

    /// <summary>
    /// Removes the invitation from the local list before the server answers. The validate callback
    /// only logs the response and returns true, so a failed decline leaves the local list
    /// unchanged.
    /// </summary>
    public void DenyInvite(Guild guild)
    {
        GuildInvitations.Remove(guild);

        CommandManager.Command invite_command = new CommandManager.Command();
        invite_command.cmd = "guild_invite_decline";
        invite_command.args.Add("player", Singleton<Session>.Instance.PlayerId);
        invite_command.args.Add("guildId", guild.id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(invite_command);
        packet.validate = response =>
        {
            Debug.Log(response);
            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Sends a guild_join command. On success it calls Pull, and inside Pull's callback it joins
    /// the guild chat, announces the join with "pull" data so other members refresh, pulls guild
    /// war event data and then calls on_success. ConnectingUI is popped straight away in validate,
    /// not after Pull finishes. On failure, on_success is never called.
    /// </summary>
    public void JoinGuild(Guild guild, System.Action on_success)
    {
        Singleton<ConnectingUI>.Instance.Push();

        CommandManager.Command join_command = new CommandManager.Command();
        join_command.cmd = "guild_join";
        join_command.args.Add("player", Singleton<Session>.Instance.PlayerId);
        join_command.args.Add("guildId", guild.id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(join_command);
        packet.validate = response =>
        {
            Debug.Log(response);

            // The response is a JSON array with one entry per command in the packet. This packet
            // holds a single command, so index 0's "resp" object carries its "success" flag, and
            // the same pattern is used throughout.
            JArray responses = response as JArray;
            JObject command_response = responses[0]["resp"] as JObject;

            bool success = (bool)command_response["success"];
            if (success)
            {
                Pull(() =>
                {
                    if (PlayerGuild != null)
                    {
                        List<string> data = new List<string>() { "GUILD_SOCIAL_MESSAGES_JOINED_GUILD", Singleton<Session>.Instance.Player.PlayerName};
                        Chat.JoinGuildChat(PlayerGuild.id);
                        Chat.PublishMessageWithData(data, "pull");
                        SingletonConfig<GuildWarController>.Instance.PullEventData();
                    }

                    if (on_success != null)
                        on_success();

                }, false);
            }

            Singleton<ConnectingUI>.Instance.Pop();

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    // Request to join another guild, that the player is not a member of
    public void RequestToJoinGuild(Guild guild)
    {
        // A null guild does nothing. Otherwise the request is queued and a confirmation box
        // appears only if the server reports success.
        if (guild != null)
        {
            Singleton<ConnectingUI>.Instance.Push();

            // chat_timestamp is in milliseconds: a server time of 1,000 seconds is sent as
            // 1,000,000. This is the same unit RequestBoosters uses for booster requests.
            CommandManager.Command request_join_command = new CommandManager.Command
            {
                cmd = "guild_request_join",
                args =
                {
                    { "guildId", guild.id },
                    { "chat_timestamp", SingletonConfig<Shop>.Instance.ServerTimeSeconds * 1000 }
                }
            };

            CommandManager.Packet packet = new CommandManager.Packet();

            packet.validate = response =>
            {
                Singleton<ConnectingUI>.Instance.Pop();

                JArray responses = response as JArray;
                JObject command_response = responses[0]["resp"] as JObject;

                bool success = (bool)command_response["success"];

                if (success)
                {
                    Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GUILD_SOCIAL_REQUEST_TO_JOIN_SENT"), true, new List<MessageBox.ButtonData>()
                    {
                        new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                    });
                }

                return true;
            };

            packet.commands.Add(request_join_command);
            Singleton<CommandManager>.Instance.AddPacket(packet);

            // The guild id is recorded as soon as the packet is queued, before any answer, and it
            // stays recorded even if the server reports failure.
            PlayerJoinRequests.Add(guild.id);
        }
    }

    // Accept a join request from a player, to this guild
    public void AcceptJoinRequest(Guild guild, GuildJoinRequest request, System.Action on_success)
    {
        // Proceeds only when the guild exists and the current player may invite into it. Otherwise
        // no command is sent and on_success is not called.
        if (guild != null && guild.CanInvite(Singleton<Session>.Instance.PlayerId))
        {
            Singleton<ConnectingUI>.Instance.Push();

            CommandManager.Command accept_join_command = new CommandManager.Command();
            accept_join_command.cmd = "guild_accept_join_request";
            accept_join_command.args.Add("guildId", guild.id);
            accept_join_command.args.Add("requesting_player_id", request.playerId);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.validate = response =>
            {
                Singleton<ConnectingUI>.Instance.Pop();

                JArray responses = response as JArray;
                JObject command_response = responses[0]["resp"] as JObject;

                bool success = (bool)command_response["success"];
                if (success)
                {
                    // The data list starts with a localisation key followed by its arguments: the
                    // accepted player's name, then the accepting player's name. The "pull" tag
                    // makes receiving members call Pull.
                    List<string> data = new List<string>() { "GUILD_SOCIAL_MESSAGES_ACCEPTED_INTO_GUILD", request.playerName, Singleton<Session>.Instance.Player.PlayerName };
                    Chat.PublishMessageWithData(data, "pull");

                    if (on_success != null)
                        on_success();
                }

                return true;
            };

            packet.commands.Add(accept_join_command);
            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    /// <summary>
    /// Mirrors AcceptJoinRequest but publishes with "info" data. OnMessageReceived calls Pull only
    /// for "pull" data, so this announcement does not make other clients refresh.
    /// </summary>
    public void DenyJoinRequest(Guild guild, GuildJoinRequest request, System.Action on_success)
    {
        if (guild != null && guild.CanInvite(Singleton<Session>.Instance.PlayerId))
        {
            Singleton<ConnectingUI>.Instance.Push();

            CommandManager.Command reject_join_command = new CommandManager.Command();
            reject_join_command.cmd = "guild_deny_join_request";
            reject_join_command.args.Add("guildId", guild.id);
            reject_join_command.args.Add("requesting_player_id", request.playerId);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.validate = response =>
            {
                Singleton<ConnectingUI>.Instance.Pop();

                JArray responses = response as JArray;
                JObject command_response = responses[0]["resp"] as JObject;

                bool success = (bool)command_response["success"];

                if (success)
                {
                    List<string> data = new List<string>() { "GUILD_SOCIAL_MESSAGES_DENIED_INTO_GUILD", request.playerName, Singleton<Session>.Instance.Player.PlayerName };
                    Chat.PublishMessageWithData(data, "info");

                    if (on_success != null)
                        on_success();
                }

                return true;
            };

            packet.commands.Add(reject_join_command);
            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    // Remove the join request chat item
    public void DeleteJoinRequest(GuildJoinRequest request)
    {
        // Matches wrappers by reference to the request object and removes only chat items.
        // Guild.joinRequests is untouched, so the next Rebuild or Refresh recreates the item if
        // the request is still in the guild data.
        JoinRequestChatItems.RemoveAll(x => x.Request == request);
    }

    /// <summary>
    /// Search for a guild using a query, such as guild name
    /// </summary>
    /// <param name="str"></param>
    /// <param name="on_complete"></param>
    public void SearchForGuild(string str, bool joinable_only, string language, int min_fame_level, int max_fame_level, System.Action<List<Guild>> on_complete)
    {
        // Every argument is inserted into the query string exactly as given, and joinable_only is
        // formatted by string.Format as "True" or "False".
        string request_uri = string.Format("v1/guild/getguilds?player={0}&sessionKey={1}&name={2}&joinableonly={3}&language={4}&minfamelevel={5}&maxfamelevel={6}",
            Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey, str, joinable_only, language, min_fame_level, max_fame_level);

        Debug.Log(request_uri);
        HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(request_uri)), HTTPMethods.Get, (request_, response) =>
        {
            Debug.Log(response.DataAsText);

            var guilds = JsonConvert.DeserializeObject<List<Guild>>(response.DataAsText);

            // call the callback
            if (on_complete != null)
                on_complete(guilds);
        });
        SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request);
    }

    /// <summary>
    /// Gold is spent first, and the guild_create command is queued only inside SpendGold's
    /// callback. Crest, fame level and access type are sent as their ToString text.
    /// </summary>
    public void CreateGuild(Guild guild, System.Action on_success)
    {
        Singleton<Session>.Instance.Player.SpendGold(createGuildCost, () => {

            Singleton<ConnectingUI>.Instance.Push();

            CommandManager.Command create_command = new CommandManager.Command();
            create_command.cmd = "guild_create";
            create_command.args.Add("player", Singleton<Session>.Instance.PlayerId);
            create_command.args.Add("name", guild.name);
            create_command.args.Add("motto", guild.motto);
            create_command.args.Add("crestBG", guild.crestBG.ToString());
            create_command.args.Add("crestIcon", guild.crestIcon.ToString());
            create_command.args.Add("crestBGColor", guild.crestBGColor.ToString());
            create_command.args.Add("language", guild.language);
            create_command.args.Add("minFameLevel", guild.minFameLevel.ToString());
            create_command.args.Add("accessType", guild.accessType.ToString());

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(create_command);
            packet.validate = response =>
            {
                Debug.Log(response);

                JArray responses = response as JArray;
                JObject command_response = responses[0]["resp"] as JObject;

                // Check if we have a guild fulfillment
                if (on_success != null)
                {
                    Guild player_guild = JsonConvert.DeserializeObject<Guild>(command_response["playerGuild"].ToString());
                    if (player_guild != null)
                    {
                        PlayerGuild = player_guild;
                        if (Singleton<GuildUI>.Instance &&
                            Singleton<GuildUI>.Instance.guildInfo.Guild != null)
                        {
                            // Copies the new server id onto the guild object the info view already
                            // shows, so that object refers to the created guild.
                            Singleton<GuildUI>.Instance.guildInfo.Guild.id = player_guild.id;
                        }
                        Chat.JoinGuildChat(PlayerGuild.id);
                    }

                    on_success();
                }

                SingletonConfig<QuestManager>.Instance.OnJoinGuild();

                Singleton<ConnectingUI>.Instance.Pop();
                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);

        });
    }

    /// <summary>
    /// Queues guild_leave and clears PlayerGuild straight away, which also empties the chat lists.
    /// The guild id has already been copied into the command arguments by then. On success,
    /// validate announces the departure, leaves the guild chat, pulls guild war data and sends
    /// GuildUI "Quit".
    /// </summary>
    public void LeaveGuild()
    {
        if (PlayerGuild != null)
        {
            Singleton<ConnectingUI>.Instance.Push();

            CommandManager.Command save_command = new CommandManager.Command();
            save_command.cmd = "guild_leave";
            save_command.args.Add("player", Singleton<Session>.Instance.PlayerId);
            save_command.args.Add("guildId", PlayerGuild.id);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(save_command);

            packet.validate = response =>
            {
                Singleton<ConnectingUI>.Instance.Pop();

                JArray responses = response as JArray;
                JObject command_response = responses[0]["resp"] as JObject;

                bool success = (bool)command_response["success"];
                if (success)
                {
                    List<string> data = new List<string>() { "GUILD_SOCIAL_MESSAGES_PLAYER_LEFT_GUILD", Singleton<Session>.Instance.Player.PlayerName };
                    Chat.PublishMessageWithData(data, "pull");
                    Chat.LeaveGuildChat();
                    SingletonConfig<GuildWarController>.Instance.PullEventData();

                    Singleton<GuildUI>.Instance.SM.SendEvent("Quit");
                }

                Debug.Log(response);
                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);

            // Cleared regardless of the server's answer, so the client drops the guild even if the
            // leave later fails.
            PlayerGuild = null;
        }
    }

    // Search for available players that are not in a guild
    public void SearchForPlayers(string search, string language, int min_fame_level, System.Action<List<PlayerInfo>> on_receive_players)
    {
        // min_fame_level is sent as the "famelevel" parameter, and search and language go in
        // unescaped as given.
        string request_uri = string.Format("v1/guild/getinvitableplayers?player={0}&sessionKey={1}&name={2}&famelevel={3}&language={4}",
            Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey, search, min_fame_level, language);

        HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(request_uri)), HTTPMethods.Get, (request_, response) =>
        {
            Debug.Log(response.DataAsText);

            var player_infos = JsonConvert.DeserializeObject<List<PlayerInfo>>(response.DataAsText);

            // call the callback
            if (on_receive_players != null)
                on_receive_players(player_infos);
        });
        SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request);
    }

    // Post chat message that guild controller will be aware of
    // We need to catch any guild requests to amend them locally

    public void RequestBoosters(Card.ECardElement element)
    {
        // make request
        GuildBoosterCardRequest guild_booster_request = new GuildBoosterCardRequest();
        // The request is added locally before the server answers, so it shows up right away. Its
        // id is filled in only when validate runs. PlayerGuild must be non-null, because its
        // request list and id are used directly.
        guild_booster_request.chatTimeStamp = SingletonConfig<Shop>.Instance.ServerTimeSeconds * 1000;
        guild_booster_request.element = element;
        guild_booster_request.playerId = Singleton<Session>.Instance.PlayerId;

        PlayerGuild.boosterCardRequests.Add(guild_booster_request);

        ChatItemBoosterRequest chat_item = new ChatItemBoosterRequest(guild_booster_request);
        BoosterRequestChatItems.Add(chat_item);

        // The item is drawn at once only while the guild info view is in its "Chat" state;
        // otherwise it just sits in BoosterRequestChatItems.
        if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
        {
            Singleton<GuildUI>.Instance.guildInfo.AddChatBoosterRequest(chat_item);
        }

        CommandManager.Command request_command = new CommandManager.Command();
        request_command.cmd = "guild_request_booster_card";
        request_command.args.Add("guildId", PlayerGuild.id);
        request_command.args.Add("element", element.ToString());
        request_command.args.Add("chat_time_stamp", guild_booster_request.chatTimeStamp);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(request_command);
        packet.validate = response =>
        {
            Debug.Log(response);

            JArray responses = response as JArray;
            JObject command_response = responses[0]["resp"] as JObject;

            // The server-assigned id is written onto the same request object that the chat item
            // wraps, so the wrapper sees it too.
            string request_id = (string)command_response["id"];
            guild_booster_request.id = request_id;

            // An empty data list tagged "pull" makes every member with a guild call Pull.
            // OnMessageReceived's text filter is there to keep data-only messages like this out of
            // the chat lines.
            Chat.PublishMessageWithData(new List<string>(), "pull");
            SingletonConfig<QuestManager>.Instance.OnRequestBoostersGuild(element);
            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);

        // Set next request time
        SecondsToNextRequest = secondsBetweenBoosterCardRequests;
    }

    /// <summary>
    /// Applies everything locally first: it records the donation, adds gift points, removes the
    /// card from the player and spends one donation from the allowance. Only then does it queue the
    /// command. PlayerGuild.id is read when building the command even though the gift point step
    /// checks PlayerGuild for null.
    /// </summary>
    public void DonateBooster(GuildBoosterCardRequest request, FeederCard card)
    {
        request.donations.Add(new GuildBoosterCardDonation(Singleton<Session>.Instance.PlayerId, card.Id));

        // Earned gift points based of rarity
        if (PlayerGuild != null)
        {
            // The points come from the card's rarity as a list index. With giftPointsPerRarity [1,
            // 3, 10], a card whose rarity value is 1 adds 3 points.
            PlayerGuild.AddGiftPoints(Singleton<Session>.Instance.PlayerId, giftPointsPerRarity[(int)card.rarity]);
        }

        Singleton<Session>.Instance.Player.RemoveFeederCard(card);

        // Counts down the per-interval allowance that Awake sets to
        // maxBoosterDonationsPerInterval.
        BoosterDonationsLeft--;

        CommandManager.Command donate_command = new CommandManager.Command();
        donate_command.cmd = "guild_donate_booster_card";
        donate_command.args.Add("guildId", PlayerGuild.id);
        donate_command.args.Add("request_id", request.id);
        donate_command.args.Add("booster_id", card.Id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(donate_command);

        packet.validate = response =>
        {
            Debug.Log(response);

            Chat.PublishMessageWithData(new List<string>(), "pull");
            SingletonConfig<QuestManager>.Instance.OnDonateBoostersGuild(card.Element);
            Analytics.OnDonateBoosterCard(card);
            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Removes the request's wrappers from BoosterRequestChatItems. While the chat view is open, it
    /// also destroys every booster request UI under the guild info view that wraps the same request
    /// object. The guild's boosterCardRequests list is not changed.
    /// </summary>
    public void DeleteBoosterRequest(GuildBoosterCardRequest request)
    {
        BoosterRequestChatItems.RemoveAll(x => x.Request == request);

        if (Singleton<GuildUI>.Instance != null && Singleton<GuildUI>.Instance.guildInfo != null  && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
        {
            GuildBoosterRequestMessageUI[] all_ui = Singleton<GuildUI>.Instance.guildInfo.
                GetComponentsInChildren<GuildBoosterRequestMessageUI>();

            foreach (GuildBoosterRequestMessageUI booster_ui in all_ui)
            {
                if (booster_ui.BoosterRequest.Request == request)
                {
                    Destroy(booster_ui.gameObject);
                }
            }
        }
    }

    // Collect Rewards from bonus gift
    public void CollectBonusGift()
    {
        // Subtracts the reward cost from the player's points: 120 points with 100 required leaves
        // 20. It then clears the "guild" received rewards, grants every Reward component on this
        // GameObject, shows them in GuildUI if present, and sends the reward ids to the server.
        if (PlayerGuild != null)
        {
            PlayerGuild.SetGiftPoints(Singleton<Session>.Instance.PlayerId, PlayerGuild.GetGiftPoints(Singleton<Session>.Instance.PlayerId) - SingletonConfig<GuildController>.Instance.giftPointsRequiredForReward);

            // clear and cache the guild rewards into the received reward manager
            Singleton<ReceivedRewardsManager>.Instance.Clear("guild");
            Reward[] rewards = GetComponents<Reward>();
            foreach (Reward reward in rewards)
                reward.GiveReward("guild");

            // show the reward popup
            if (Singleton<GuildUI>.Instance)
            {
                Singleton<GuildUI>.Instance.GiveRewards("guild");
            }

            CommandManager.Command booster_command = new CommandManager.Command();
            booster_command.cmd = "guild_collect_bonus_gift";

            // add the rewards to the command
            List<Reward> reward_components = rewards.ToList();
            List<string> reward_ids = new List<string>();
            reward_components.ForEach(x => { reward_ids.Add(x.Id); });
            booster_command.args.Add("rewards", reward_ids);
            booster_command.args.Add("guildId", PlayerGuild.id);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(booster_command);

            packet.validate = response =>
            {
                Debug.Log(response);
                SingletonConfig<QuestManager>.Instance.OnCollectGiftBoxGuild();
                Analytics.OnCollectGiftBoxGuild();
                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    // this is called once a chat message is pulled from Chat Controller
    public void OnMessageReceived(Chat.Message message)
    {
        // Messages are ignored when the player has no guild. Otherwise "pull" data triggers
        // Pull(null, false), and only messages whose text is neither empty nor "[]" become chat
        // items. New items are appended, so the oldest sits at index 0.
        if (PlayerGuild != null)
        {
            // check if we need to pull guild data
            // the content of this message doesn't really matter
            if (message.data == "pull")
                Pull(null, false);
                        
            // only add a message if there is a message string
            // this will prevent endless pulling of chat history that has no message
            if (message.message != string.Empty && message.message != "[]")
            {
                    ChatItemMessage chat_item = new ChatItemMessage(message);
                MessageChatItems.Add(chat_item);

                if (MessageChatItems.Count > maxMessagesToShow)
                {
                    // Trims from the front. With maxMessagesToShow 50 and 52 items, items 0 and 1
                    // have their UI destroyed and are then removed by RemoveRange(0, 2). The loop
                    // bound does not change, because nothing is removed inside the loop.
                    for (int i = 0; i < MessageChatItems.Count - maxMessagesToShow; i++)
                    {
                        Destroy(MessageChatItems[i].ui);
                    }
                    MessageChatItems.RemoveRange(0, MessageChatItems.Count - maxMessagesToShow);
                }

                if (Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
                {
                    // The new item is drawn immediately only while the chat view is showing;
                    // otherwise it waits in MessageChatItems.
                    Singleton<GuildUI>.Instance.guildInfo.AddChatItem(chat_item);
                }
            }
        }
    }

    /// <summary>
    /// The permission check and the guild id both come from PlayerGuild. The "invite sent" box is
    /// shown whenever a response arrives, without reading a success flag.
    /// </summary>
    public void SendInvite(Guild inviting_guild, PlayerInfo invited_player)
    {
        if (PlayerGuild != null && PlayerGuild.CanInvite(Singleton<Session>.Instance.PlayerId))
        {
            Singleton<ConnectingUI>.Instance.Push();

            CommandManager.Command invite_command = new CommandManager.Command();
            invite_command.cmd = "guild_invite";
            invite_command.args.Add("player", Singleton<Session>.Instance.PlayerId);
            invite_command.args.Add("invitedPlayer", invited_player.playerId);
            invite_command.args.Add("guildId", PlayerGuild.id);

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(invite_command);
            packet.validate = response =>
            {
                Debug.Log(response);

                Singleton<ConnectingUI>.Instance.Pop();
                Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GUILD_INVITE_SENT"), true, new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                });
                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    #region BOOLEANS

    /// <summary>
    /// Unlocked once FameLevel is at least the requirement: with a requirement of 10, fame level 10
    /// passes and 9 does not.
    /// </summary>
    public bool IsUnlocked()
    {
        return fameLevelRequired <= Singleton<Session>.Instance.Player.FameLevel;
    }

    /// <summary>
    /// Checked in order. An unfinished "OpenGuild" onboarding step always shows the alert. Without
    /// a guild, pending invites show it. With a guild, an available booster request shows it.
    /// </summary>
    public bool ShouldShowMapAlert()
    {
        if (!Onboarding.OnboardingManager.Instance.HasCompleted("OpenGuild"))
        {
            return true;
        }

        if (PlayerGuild == null)
        {
            if (HasInvites())
            {
                return true;
            }
        }
        else
        {
            if (CanMakeRequest())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts out true because SecondsToNextRequest defaults to 0, and becomes false after
    /// RequestBoosters sets a cooldown.
    /// </summary>
    public bool CanMakeRequest()
    {
        return SecondsToNextRequest <= 0;
    }
    public bool HasInvites()
    {
        return GuildInvitations != null && GuildInvitations.Count > 0;
    }

    #endregion

    #region Leader Functions

    // Message all members in a guild
    public void MessageAll(string message)
    {
        // Whitespace-only text is dropped before anything is pushed or sent. On success, validate
        // triggers a refresh through "pull", starts the SecondsToNextMessageAll cooldown, shows a
        // confirmation and sends push notifications.
        if (message.Trim() != string.Empty)
        {
            Singleton<ConnectingUI>.Instance.Push();

            CommandManager.Packet packet = new CommandManager.Packet();

            CommandManager.Command message_all_command = new CommandManager.Command
            {
                cmd = "guild_message_all",
                args =
                    {
                        { "message", message },
                        { "guildId", PlayerGuild.id }
                    }
            };

            packet.commands.Add(message_all_command);
            packet.validate = response =>
            {
                Singleton<ConnectingUI>.Instance.Pop();

                JArray responses = response as JArray;
                JObject command_response = responses[0]["resp"] as JObject;

                bool success = (bool)command_response["success"];
                if (success)
                {
                    Chat.PublishMessageWithData(new List<string>(), "pull");
                    SecondsToNextMessageAll = secondsBetweenMessageAll;

                    Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GUILD_MESSAGE_ALL_SENT_CONFIRMATION"), true, new List<MessageBox.ButtonData>()
                    {
                        new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                    });

                    // push notifications
                    SendPushNotificationToMembers();
                }

                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    /// <summary>
    /// Builds two parallel lists: player_ids[i] is paired with messages[i]. The sender is skipped.
    /// Each message is localised in the member's own language by briefly switching the global
    /// language, and the result is posted as a JSON body.
    /// </summary>
    void SendPushNotificationToMembers()
    {
        List<string> player_ids = new List<string>();
        List<string> messages = new List<string>();

        string currLanguage = Singleton<LocalisationManager>.Instance.ActiveLanguage;

        foreach (var member in PlayerGuild.members)
        {
            if (member.playerId != Singleton<Session>.Instance.PlayerId)
            {
                player_ids.Add(member.playerId);
                var message = "NOTIFICATION_MESSAGE_FROM_GUILD";

                // This changes the active language for the whole game. The original is captured
                // before the loop and restored after it, so anything reading the language in
                // between sees a member's language.
                Singleton<LocalisationManager>.Instance.SetLanguage(member.language);
                messages.Add(message.Localise());
            }
        }

        Dictionary<string, object> request_data = new Dictionary<string, object>();
        request_data.Add("player", Singleton<Session>.Instance.PlayerId);
        request_data.Add("sessionKey", Singleton<Session>.Instance.SessionKey);
        request_data.Add("player_ids", player_ids);
        request_data.Add("messages", messages);

        // Restores the language captured before the loop, so the player's own language is active
        // again before the request is sent.
        Singleton<LocalisationManager>.Instance.SetLanguage(currLanguage);

        HTTPRequest push_notifications_request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri("v1/player/pushnotifications")), HTTPMethods.Post, (request, response) =>
        {
            Dictionary<string, object> resp = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

            // push notifications sent to client, this doesnt mean it worked
            bool success = (bool)resp["success"];
            // Newtonsoft turns JSON integers inside an object dictionary into long values, so
            // Convert.ToInt32 is used instead of a direct cast.
            int num_recipients = System.Convert.ToInt32(resp["num_recipients"]);
            if (success)
                Debug.Log("Push notifications successfully sent to " + num_recipients + " guild members");
        });

        // This request sends a raw JSON body with a matching Content-Type header, unlike the
        // heartbeat, which uses form fields.
        push_notifications_request.RawData = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request_data));
        push_notifications_request.AddHeader("Content-Type", "application/json");
        SingletonConfig<HTTPRequestManager>.Instance.AddRequest(push_notifications_request);
    }

    // Send the edit command to the server
    public void SendEditCommand()
    {
        // Sends the current PlayerGuild fields, so callers must edit PlayerGuild before calling.
        // No validate callback is set, so the response is not read here.
        if (PlayerGuild != null)
        {
            CommandManager.Command edit_command = new CommandManager.Command
            {
                cmd = "guild_edit",
                args =
                    {
                        { "guildId", PlayerGuild.id },
                        { "crest_bg", PlayerGuild.crestBG },
                        { "crest_bg_color", PlayerGuild.crestBGColor },
                        { "crest_icon", PlayerGuild.crestIcon },
                        { "min_fame_level", PlayerGuild.minFameLevel },
                        { "access_type", PlayerGuild.accessType.ToString() },
                        { "motto", PlayerGuild.motto },
                        { "language", PlayerGuild.language }
                    }
            };

            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(edit_command);
            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
    }

    /// <summary>
    /// The member is looked up before the request so their name is still available in the callback
    /// after the kick. PlayerGuild must be set.
    /// </summary>
    public void KickMember(string kicked_id, System.Action on_success)
    {
        Singleton<ConnectingUI>.Instance.Push();

        GuildMember member = PlayerGuild.GetMember(kicked_id);

        CommandManager.Command kick_command = new CommandManager.Command()
        {
            cmd = "guild_kick",
            args =
                {
                    { "guildId", PlayerGuild.id },
                    { "kicked_id", kicked_id }
                }
        };

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.validate = response =>
        {
            Singleton<ConnectingUI>.Instance.Pop();

            JArray responses = response as JArray;
            JObject command_response = responses[0]["resp"] as JObject;

            bool success = (bool)command_response["success"];
            if (success)
            {
                List<string> data = new List<string>() { "GUILD_SOCIAL_MESSAGES_PLAYER_KICKED", member.name , Singleton<Session>.Instance.Player.PlayerName};
                Chat.PublishMessageWithData(data, "pull");
                if (on_success != null)
                    on_success();
            }
            return true;
        };
        packet.commands.Add(kick_command);
        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    // promote/demote another member in this guild
    public void ChangeMemberPosition(EGuildPosition new_position, string target_player_id, System.Action on_success)
    {
        Singleton<ConnectingUI>.Instance.Push();

        // The old position is read before the change is sent, so the callback can tell a promotion
        // from a demotion.
        GuildMember member = PlayerGuild.GetMember(target_player_id);

        EGuildPosition old_position = member.position;

        CommandManager.Command change_command = new CommandManager.Command()
        {
            cmd = "guild_change_member_position",
            args =
                {
                    { "guildId", PlayerGuild.id },
                    { "position", new_position.ToString() },
                    { "target_player_id", target_player_id }
                }
        };

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.validate = response =>
        {
            Singleton<ConnectingUI>.Instance.Pop();

            JArray responses = response as JArray;
            JObject command_response = responses[0]["resp"] as JObject;

            bool success = (bool)command_response["success"];
            if (success)
            {
                if (new_position == EGuildPosition.Leader)
                {
                    List<string> data = new List<string>() { "GUILD_SOCIAL_MESSAGE_NEW_LEADER", member.name };
                    Chat.PublishMessageWithData(data, "pull");
                }
                else
                {
                    // A larger EGuildPosition value is treated as a lower rank: old < new counts
                    // as a demotion, and anything else is a promotion. A change to Leader is
                    // announced separately, before this comparison.
                    if (old_position < new_position)
                    {
                        // demoted
                        List<string> data = new List<string>() { "GUILD_SOCIAL_MESSAGES_PLAYER_DEMOTED", member.name , Singleton<Session>.Instance.Player.PlayerName};
                        Chat.PublishMessageWithData(data, "pull");
                    }
                    else
                    {
                        List<string> data = new List<string>() { "GUILD_SOCIAL_MESSAGES_PLAYER_PROMOTED", member.name, Singleton<Session>.Instance.Player.PlayerName };
                        Chat.PublishMessageWithData(data, "pull");
                    }
                }

                if (on_success != null)
                    on_success();
            }

            return true;
        };
        packet.commands.Add(change_command);
        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    #endregion

    #region Chat Items
    /// <summary>
    /// Clears all three lists, including message history, then wraps every booster request and
    /// every join request from a non-member. Unlike RefreshChatItems, it does not redraw the UI.
    /// </summary>
    public void RebuildChatItems()
    {
        BoosterRequestChatItems.Clear();
        JoinRequestChatItems.Clear();
        MessageChatItems.Clear();

        if (PlayerGuild != null)
        {
            foreach (var request in PlayerGuild.boosterCardRequests)
            {
                ChatItemBoosterRequest chat_item = new ChatItemBoosterRequest(request);
                BoosterRequestChatItems.Add(chat_item);
            }

            foreach (var request in PlayerGuild.joinRequests)
            {
                // don't include join requests from players in the guild
                if (PlayerGuild.IsGuildMember(request.playerId))
                    continue;

                ChatItemJoinRequest chat_item = new ChatItemJoinRequest(request);
                JoinRequestChatItems.Add(chat_item);
            }
        }
    }

    /// <summary>
    /// Keeps MessageChatItems and rebuilds only the request lists. It reads PlayerGuild without a
    /// null check; the PlayerGuild setter calls it only with a non-null guild. While the chat view
    /// is open, it redraws the history and calls AwardBoosterDonations.
    /// </summary>
    public void RefreshChatItems()
    {
        BoosterRequestChatItems.Clear();
        JoinRequestChatItems.Clear();

        foreach (var request in PlayerGuild.boosterCardRequests)
        {
            ChatItemBoosterRequest chat_item = new ChatItemBoosterRequest(request);
            BoosterRequestChatItems.Add(chat_item);
        }

        foreach (var request in PlayerGuild.joinRequests)
        {
            // don't include join requests from players in the guild
            if (PlayerGuild.IsGuildMember(request.playerId))
                continue;

            ChatItemJoinRequest chat_item = new ChatItemJoinRequest(request);
            JoinRequestChatItems.Add(chat_item);
        }

        // Display chat stuff
        if (Singleton<GuildUI>.Instance  && Singleton<GuildUI>.Instance.guildInfo && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
        {
            Singleton<GuildUI>.Instance.guildInfo.RefreshChatHistory();
            Singleton<GuildUI>.Instance.guildInfo.AwardBoosterDonations();
        }
    }

    #endregion

    #region Blocking Invites

    // Block invites from occurring
    public void SetBlockInvites(bool block)
    {
        // Player.BlockInvites is set to the requested value whenever validate runs, without
        // reading a success flag. After that, a Pull refreshes GuildInvitations and the GuildUI
        // invitation list is rebuilt from it.
        Singleton<ConnectingUI>.Instance.Push();

        // Blocking invites
        CommandManager.Command edit_command = new CommandManager.Command
        {
            cmd = "set_block_invites",
            args =
                {
                    { "block", block }
                }
        };

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(edit_command);
        packet.validate = response =>
        {
            Debug.Log(response);

            Singleton<Session>.Instance.Player.BlockInvites = block;

            // Refresh on success
            Singleton<ConnectingUI>.Instance.Pop();
            Pull(() => {
                Singleton<GuildUI>.Instance.AddGuildsToList(SingletonConfig<GuildController>.Instance.GuildInvitations, true);
            }, false);
            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }
    #endregion

    #region Guild Duel
    /// <summary>
    /// Checks that the UI needed by the mode is loaded, and returns with an error log if it is not;
    /// other modes skip the check. It then fetches the opponent's player data. A null response only
    /// pops ConnectingUI, and a real one starts OnOpponentInfoPull.
    /// </summary>
    public void OpenDuelTeamSelection(GuildMember member, DungeonFlow.EGameMode gameMode = DungeonFlow.EGameMode.GuildDuel)
    {
        if (gameMode == DungeonFlow.EGameMode.GuildDuel)
        {
            if (Singleton<GuildUI>.Instance == null || Singleton<GuildUI>.Instance.guildInfo == null || Singleton<GuildUI>.Instance.guildInfo.guildDuel == null)
            {
                Debug.LogError("Guild UI not completely loaded");
                return;
            }
        }
        else if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
        {
            if (Singleton<GuildWarUI>.Instance == null || Singleton<GuildWarUI>.Instance.battleUI == null)
            {
                Debug.LogError("Guild War UI not completely loaded");
                return;
            }
        }


        Singleton<ConnectingUI>.Instance.Push();

        // Pull the player data
        // Once available, we will make a copy of this data for the player to use
        string request_uri = string.Format("v1/player/getplayerinfo?player={0}&sessionKey={1}&id_requested_player={2}",
            Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey, member.playerId);

        HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(request_uri)), HTTPMethods.Get, (request_, response) =>
        {
            if (response != null)
            {
                Debug.Log(response.DataAsText);
                StartCoroutine(OnOpponentInfoPull(response, member.playerId, gameMode));
            }
            else
            {
                Singleton<ConnectingUI>.Instance.Pop();
            }
        });

        SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request);
    }

    /// <summary>
    /// Instantiates the matchmaking player prefab as a child of this controller, which is how
    /// ClearDuelPlayers finds it later. It waits for the clone to load the fetched data, stores it
    /// as opponentPlayer, pops ConnectingUI and opens the team chooser for the given mode.
    /// </summary>
    IEnumerator OnOpponentInfoPull(HTTPResponse response, string playerId, DungeonFlow.EGameMode gameMode)
    {
        Matchmaking.Opponent opponent = new Matchmaking.Opponent();
        opponent.playerId = playerId;

        // Copy the player's data
        GameObject player_clone = Instantiate(Singleton<Matchmaking>.Instance.playerPrefab.gameObject) as GameObject;
        player_clone.transform.SetParent(transform);

        // The body is parsed and then serialized again before being passed to Deserialize, so the
        // clone gets Newtonsoft's re-serialized form of the response rather than the raw text.
        yield return StartCoroutine(player_clone.GetComponent<Player>().Deserialize(
               JsonConvert.SerializeObject(JsonConvert.DeserializeObject(response.DataAsText)), false));

        opponent.player = player_clone.GetComponent<Player>();

        // Save opponent ids here
        opponentPlayer = opponent;

        Singleton<ConnectingUI>.Instance.Pop();

        if (gameMode == DungeonFlow.EGameMode.GuildDuel)
            Singleton<GuildUI>.Instance.guildInfo.guildDuel.ChooseTeam();
        else if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
            Singleton<GuildWarUI>.Instance.battleUI.ChooseTeam();
    }

    /// <summary>
    /// Runs the caller's action first, then announces the win with both player names.
    /// opponentPlayer must have been set by OnOpponentInfoPull.
    /// </summary>
    public void OnWin(Action action)
    {
        action();

        List<string> postData = new List<string> { "GUILD_SOCIAL_MESSAGE_DUEL_SUCCESS", Singleton<Session>.Instance.Player.PlayerName, opponentPlayer.player.PlayerName };
        Chat.PublishMessageWithData(postData, "pull");
    }

    /// <summary>
    /// Same order as OnWin: the action runs first, then the loss is announced. It also needs
    /// opponentPlayer to be set.
    /// </summary>
    public void OnLose(Action action)
    {
        action();

        List<string> postData = new List<string> { "GUILD_SOCIAL_MESSAGE_DUEL_FAIL", Singleton<Session>.Instance.Player.PlayerName, opponentPlayer.player.PlayerName };
        Chat.PublishMessageWithData(postData, "pull");
    }

    /// <summary>
    /// Destroys every Player object under this controller, which includes the opponent clones
    /// created by OnOpponentInfoPull. The opponentPlayer property keeps its value.
    /// </summary>
    public void ClearDuelPlayers()
    {
        Player[] duelPlayers = GetComponentsInChildren<Player>();
        foreach (Player duelPlayer in duelPlayers)
        {
            Destroy(duelPlayer.gameObject);
        }
    }

    /// <summary>
    /// Appends to the caller's list rather than replacing it. Each archetype that tests true under
    /// Unity's object check contributes only its first element.
    /// </summary>
    public void GetOpponentElements(ref List<Card.ECardElement> opponent_elements)
    {
        if (opponentArchetype1)
        {
            opponent_elements.Add(opponentArchetype1.elements[0]);
        }

        if (opponentArchetype2)
        {
            opponent_elements.Add(opponentArchetype2.elements[0]);
        }
    }
    #endregion
}
