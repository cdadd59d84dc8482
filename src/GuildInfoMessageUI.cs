/*
 * Shows a guild info chat line. Assigning a ChatItemMessage turns it into localised text and sets
 * how long ago it was sent; GetTimeStamp and UpdateTimeStamp let the base class track that age.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class GuildInfoMessageUI : GuildChatBase
{
    public Text message;

    private GuildController.ChatItemMessage chatMessage;

    public GuildController.ChatItemMessage Message
    {
        set
        {
            chatMessage = value;

            // Convert the message to localised text
            string newMessage = string.Empty;

            // An empty data field means message is plain text. Otherwise message holds a JSON
            // array whose first item is a localisation key and whose other items are format
            // arguments, so ["KEY", "X"] gives the localised KEY with {0} replaced by X.
            if (value.Message.data == string.Empty)
            {
                newMessage = value.Message.message;
            }
            else
            {
                try
                {
                    List<string> values = JsonConvert.DeserializeObject<List<string>>(value.Message.message);
                    // An empty array or one with more than four items leaves the text empty.
                    // Invalid JSON falls back to the raw message.
                    if (values.Count == 1)
                        newMessage = StringExtension.Localise(values[0]);
                    else if (values.Count == 2)
                        newMessage = string.Format(StringExtension.Localise(values[0]), values[1]);
                    else if (values.Count == 3)
                        newMessage = string.Format(StringExtension.Localise(values[0]), values[1], values[2]);
                    else if (values.Count == 4)
                        newMessage = string.Format(StringExtension.Localise(values[0]), values[1], values[2], values[3]);
                }
                catch (Exception)
                {
                    newMessage = value.Message.message;
                }
            }

            message.text = newMessage;

            // The age is server time in milliseconds minus the message timestamp. For example, a
            // server time of 1000 s and a timestamp of 990000 ms give 10 seconds.
            lifeTime = TimeSpan.FromMilliseconds((SingletonConfig<Shop>.Instance.ServerTimeSeconds * 1000L) - chatMessage.TimeStamp);
            UpdateTimeStamp();
        }
    }


    protected override long GetTimeStamp()
    {
        // Returns 0 until a message has been assigned.
        return chatMessage != null ? chatMessage.TimeStamp : 0L;
    }
}
