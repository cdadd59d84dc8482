/*
 * Runs guild chat through one static WebSocket and the server's HTTP API. JoinGuildChat stores the
 * channel, replaces any open socket and forwards each incoming message to GuildController. It also
 * fetches stored history over HTTP to rebuild the chat view. Pausing closes the socket, and
 * resuming rejoins the stored channel. Publishing sends a message over the socket and also queues
 * a guild_send_chat_message command, so each message goes out both ways.
 */
using UnityEngine;
using BestHTTP;
using BestHTTP.WebSocket;
using Newtonsoft.Json;
using System.Collections.Generic;

public class Chat
{   
    public class Message
    {
        public string id;
        public long timestamp;
        public string guildId;
        public string message;
        public string data;
        public string playerName;
        public string playerId;
    }

    /// <summary>
    /// Shared by every call; at most one socket is held, and null means not connected.
    /// </summary>
    static WebSocket webSocket = null;

    static string channel;
    /// <summary>
    /// Set only when a pause closed a live socket, so resuming does not rejoin chat that was
    /// already left.
    /// </summary>
    static bool connectedOnPause;

    public static void LeaveGuildChat()
    {
        if (webSocket != null)
        {
            webSocket.Close();
            webSocket = null;
        }

        channel = null;
    }

    public static void OnApplicationPause(bool pause)
    {        
        if (pause == true)
        {
            if (webSocket != null)
            {                                
                webSocket.Close();
                webSocket = null;

                connectedOnPause = true;
            }
        }
        else if (connectedOnPause == true)
        {
            connectedOnPause = false;
            Chat.JoinGuildChat(Chat.channel);
        }
    }

    /// <summary>
    /// Quitting only closes the socket; connectedOnPause and channel keep their values.
    /// </summary>
    public static void OnApplicationQuit()
    {
        if (webSocket != null)
        {
            webSocket.Close();
            webSocket = null;
        }
    }

    static System.Uri GetUri()
    {
        // Each server type has its own chat host; every branch passes channel, player id and
        // session key in the query string.
        switch (Session.Instance.GetServerType())
        {
        case Session.ServerType.Local:
            return new System.Uri(string.Format("ws://{0}:8081/chat?channel={1}&player_id={2}&session_key={3}",Session.Instance.LocalServerIP,Chat.channel,Session.Instance.PlayerId,Session.Instance.SessionKey));
        case Session.ServerType.Staging:
            return new System.Uri(string.Format("wss://battlehand2-chat-staging.galvilin.com/chat?channel={0}&player_id={1}&session_key={2}",Chat.channel,Session.Instance.PlayerId,Session.Instance.SessionKey));
        case Session.ServerType.Release:
            return new System.Uri(string.Format("wss://battlehand2-chat-release.galvilin.com/chat?channel={0}&player_id={1}&session_key={2}",Chat.channel,Session.Instance.PlayerId,Session.Instance.SessionKey));
        case Session.ServerType.Submission:
            return new System.Uri(string.Format("wss://battlehand2-chat-submission.galvilin.com/chat?channel={0}&player_id={1}&session_key={2}",Chat.channel,Session.Instance.PlayerId,Session.Instance.SessionKey));
        case Session.ServerType.Production:
            return new System.Uri(string.Format("wss://battlehand2-chat.galvilin.com/chat?channel={0}&player_id={1}&session_key={2}",Chat.channel,Session.Instance.PlayerId,Session.Instance.SessionKey));
        }
        // Any other server type falls back to the local address on port 8081.
        return new System.Uri(string.Format("ws://{0}:8081/chat?channel={1}&player_id={2}&session_key={3}",Session.Instance.LocalServerIP,Chat.channel,Session.Instance.PlayerId,Session.Instance.SessionKey));
    }

    // Create WebSocket instance connected to the current channel
    public static void JoinGuildChat(string guild_id)
    {
        Chat.channel = guild_id;
        
        // The previous socket is closed before it is replaced with one for the new channel.
        if (webSocket != null)
        {
            webSocket.Close();
        }

        webSocket = new WebSocket(Chat.GetUri());
        // Turns on BestHTTP's periodic ping frames for this socket.
        webSocket.StartPingThread = true;

        webSocket.OnMessage += delegate(WebSocket ws, string message)
        {
            Debug.Log("[WebSocket] " + message);

            Chat.Message chatMessage = JsonConvert.DeserializeObject<Chat.Message>(message);                        
            if (GuildUI.Instance)
            {                
                // Live messages reach GuildController only while a GuildUI instance exists;
                // otherwise they are dropped.
                GuildController.Instance.OnMessageReceived(chatMessage);
            }
        };

        webSocket.Open();

		string url = string.Format("v1/guild/getmessagesguild?player={0}&sessionKey={1}",Session.Instance.PlayerId,Session.Instance.SessionKey);

		HTTPRequest request = new HTTPRequest (new System.Uri(Session.Instance.GetUri(url)), HTTPMethods.Get,
			new OnRequestFinishedDelegate((request2, response)=>
            {
                if (response != null)
				{                    
                    Debug.Log(response.DataAsText);                    

                    if (GuildController.Instance != null)
                    {
                        // Existing chat items are rebuilt before the history messages are replayed
                        // into them.
                        GuildController.Instance.RebuildChatItems();
                    }
                    
					List<Chat.Message> messages = JsonConvert.DeserializeObject<List<Chat.Message>>(response.DataAsText);                    
                    if (messages != null && messages.Count > 0)
					{                        
                        Debug.Log("[Chat] New messages");

						for(int i=0; i<messages.Count; i++) 
						{
							Chat.Message message = messages[i];

							if (GuildController.Instance) 
							{
                                // History entries flagged "pull" are replayed as "info" entries.
                                if (message.data == "pull")
                                {
                                    message.data = "info";
                                }							

							    // Entries with empty text or an empty JSON array are skipped, so
							    // data-only messages published from an empty list never appear in
							    // history.
							    if (message.message != string.Empty && message.message != "[]")
                                {
                                    GuildController.Instance.OnMessageReceived(message);
                                }
							}
						}					
					}
                    
                    if (GuildUI.Instance && GuildUI.Instance.guildInfo)
                    {
                        // Rebuilds the visible history only when the guild view is in its Chat
                        // state, but the items are always shown and the view scrolls to the
                        // newest.
                        if (GuildUI.Instance.guildInfo.SM.CurrentState == "Chat")
                        {
                            GuildUI.Instance.guildInfo.RebuildChatHistory();
                        }
                    }
          
                    if (GuildUI.Instance && GuildUI.Instance.guildInfo)
                    {
                        GuildUI.Instance.guildInfo.ActivateChatHistoryItems(true);
                        GuildUI.Instance.guildInfo.JumpToBottomOfChat();
                    }
				} 
			}));

        HTTPRequestManager.Instance.AddRequest(request,true);
    }

	public static void PublishMessage(string s)
	{
		Chat.Message m = new Chat.Message ();
		m.message = s;
		// Plain messages carry an empty data field; PublishMessageWithData fills it instead.
		m.data = string.Empty;
		m.playerId = Session.Instance.PlayerId;
		m.playerName = Session.Instance.Player.PlayerName;

		webSocket.Send (JsonConvert.SerializeObject (m));

        CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(new CommandManager.Command()
        {
            cmd = "guild_send_chat_message", 
			args = {{"message", m.message}, {"data", m.data}}
        });
		
		CommandManager.Instance.AddPacket(packet);
	}

    /// <summary>
    /// Private overload that takes a finished message string; the public list overload passes its
    /// result here.
    /// </summary>
    static void PublishMessageWithData(string message, string data)
    {
        Chat.Message m = new Chat.Message ();
        m.message = message;
        m.data = data;
        m.playerId = Session.Instance.PlayerId;
        m.playerName = Session.Instance.Player.PlayerName;
        
        webSocket.Send (JsonConvert.SerializeObject (m));
        
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(new CommandManager.Command()
                            {
            cmd = "guild_send_chat_message", 
            args = {{"message", m.message}, {"data", m.data}}
        });
        
        CommandManager.Instance.AddPacket(packet);
    }

    public static void PublishMessageWithData(List<string> message_data, string data)
    {
        // An empty list sends an empty message string rather than "[]".
        if (message_data.Count == 0)
        {
            PublishMessageWithData(string.Empty, data);
        }
        else
        {
            // convert the list into a json string
            string messages = JsonConvert.SerializeObject(message_data);
            // For example, a list holding a and b becomes the text ["a","b"].
            PublishMessageWithData(messages,data);
        }
    }
}
