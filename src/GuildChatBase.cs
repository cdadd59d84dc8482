using System;
using TMPro;
using UnityEngine;

/// <summary>
/// A line in the guild chat with an age label ("5 min ago") that is refreshed as the line grows
/// older.
/// </summary>
public abstract class GuildChatBase : MonoBehaviour
{
    public TextMeshProUGUI timeStamp;

    protected TimeSpan lifeTime;

    protected abstract long GetTimeStamp();

    protected void UpdateTimeStamp()
    {
        if (timeStamp)
        {
            timeStamp.text = TimeSpan.FromMilliseconds(GetTimeStamp()).ToTimestampString();
        }
    }

    protected virtual void Update()
    {
        int minutes = (int)lifeTime.TotalMinutes;
        lifeTime += TimeSpan.FromSeconds(Time.deltaTime);
        if ((int)lifeTime.TotalMinutes != minutes)
        {
            UpdateTimeStamp();
        }
    }
}
