/*
 * Shows one guild chat message: setting Message fills the text and sets its age from server time
 * in milliseconds minus the message timestamp, which GuildChatBase then displays.
 */
using System;
using UnityEngine.UI;

/// <summary>
/// A player's line in the guild chat: sender name, text and age.
/// </summary>
public class GuildChatElement : GuildChatBase
{
    public Text playerName;
    public Text message;

    private GuildController.ChatItemMessage chatMessage;

    public string PlayerName
    {
        set { playerName.text = value; }
    }

    public GuildController.ChatItemMessage Message
    {
        set
        {
            chatMessage = value;
            message.text = value.Message.message;
            lifeTime = TimeSpan.FromMilliseconds((SingletonConfig<Shop>.Instance.ServerTimeSeconds * 1000L) - chatMessage.TimeStamp);
            UpdateTimeStamp();
        }
    }

    protected override long GetTimeStamp()
    {
        // 0 until a message is set.
        return chatMessage != null ? chatMessage.TimeStamp : 0L;
    }
}
