using System;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json.Linq;

/// <summary>
/// The other part of GuildController: pulling the player's guild state (v1/guild/get) and running
/// the guild timers.
/// </summary>
public partial class GuildController
{
    RealtimeManager realtimeManager;

    /// <summary>
    /// Replaces the player's guild, invitations and guilds to join with the server's, takes its
    /// timers, then calls on_pulled.
    /// </summary>
    public void Pull(Action on_pulled, bool connecting_ui = true)
    {
        StartTimers();
        if (connecting_ui)
        {
            Singleton<ConnectingUI>.Instance.Push();
        }

        string request_uri = string.Format("v1/guild/get?player={0}&sessionKey={1}", Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey);
        HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(request_uri)), HTTPMethods.Get, (req, response) =>
        {
            JObject data = JObject.Parse(response.DataAsText);

            JToken guild_token = data["playerGuild"];
            Guild guild = guild_token == null || guild_token.Type == JTokenType.Null ? null : guild_token.ToObject<Guild>();
            // The guild panel showing the player's guild follows it to the new copy; when the guild is
            // gone (the player was kicked), the open screen goes back to the join list.
            GuildInfoUI info = Singleton<GuildUI>.Instance ? Singleton<GuildUI>.Instance.guildInfo : null;
            bool showing_player_guild = info && playerGuild != null && info.Guild != null && info.Guild.id == playerGuild.id;
            PlayerGuild = guild;
            if (showing_player_guild && guild != null)
            {
                info.Guild = guild;
            }
            else if (showing_player_guild && Singleton<GuildUI>.Instance.IsActive())
            {
                Singleton<GuildUI>.Instance.SM.SendEvent("Quit");
                Singleton<GuildUI>.Instance.SM.SendEvent("Activate");
            }

            GuildInvitations = data["invitations"] != null ? data["invitations"].ToObject<List<Guild>>() : new List<Guild>();
            GuildsToJoin = data["guildsToJoin"] != null ? data["guildsToJoin"].ToObject<List<Guild>>() : new List<Guild>();
            if (data["joinRequests"] != null)
            {
                PlayerJoinRequests = data["joinRequests"].ToObject<HashSet<string>>();
            }
            SecondsToNextRequest = data.Value<int?>("secondsToNextRequest") ?? SecondsToNextRequest;
            SecondsToNextBoosterDonationsInterval = data.Value<int?>("secondsToNextBoosterDonationsInterval") ?? SecondsToNextBoosterDonationsInterval;
            BoosterDonationsLeft = data.Value<int?>("boosterDonationsLeft") ?? BoosterDonationsLeft;
            SecondsToNextMessageAll = data.Value<int?>("secondsToNextMessageAll") ?? SecondsToNextMessageAll;
            SecondsToNextGiftPointsInterval = data.Value<int?>("secondsToNextGiftPointsInterval") ?? SecondsToNextGiftPointsInterval;
            GiftCollections = data.Value<int?>("giftCollections") ?? GiftCollections;

            if (connecting_ui)
            {
                Singleton<ConnectingUI>.Instance.Pop();
            }
            if (on_pulled != null)
            {
                on_pulled();
            }
        });
        SingletonConfig<HTTPRequestManager>.Instance.AddRequest(request);
    }

    /// <summary>
    /// The countdowns tick once a second from the first pull on; the heartbeat keeps the online
    /// count current.
    /// </summary>
    void StartTimers()
    {
        if (realtimeManager != null)
        {
            return;
        }
        realtimeManager = gameObject.AddComponent<RealtimeManager>();
        realtimeManager.Add(DecrementSecondsToNextRequest);
        realtimeManager.Add(DecrementSecondsToNextDonationsInterval);
        realtimeManager.Add(DecrementSecondsToNextMessageAll);
        realtimeManager.Add(DecrementSecondsToNextGiftPointsInterval);
        if (heartBeatPeriodInSeconds > 0)
        {
            InvokeRepeating("HeartBeat", heartBeatPeriodInSeconds, heartBeatPeriodInSeconds);
        }
    }
}
