/*
 * Gives config resources an optional availability window. The start and end dates are stored as
 * milliseconds since 1970-01-01, and each date has a flag saying whether it applies. The DateTime
 * values are rebuilt after Unity deserialization and after a config load, and are used to check
 * server time against the window.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System;
using UnityEngine;

public abstract class TimedResource : ConfigResource, ISerializationCallbackReceiver
{
    /// <summary>
    /// This date is shown in the inspector only while hasStartDate is set.
    /// </summary>
    [NonSerialized, Inspect("HasStartDate")]
    public DateTime startDate;
    public bool hasStartDate;
    [SerializeField, HideInInspector, JsonProperty]
    public double start;

    [NonSerialized, Inspect("HasEndDate")]
    public DateTime endDate;
    public bool hasEndDate;
    [SerializeField, HideInInspector, JsonProperty]
    public double end;
    
    bool HasStartDate()
    {
        return hasStartDate;
    }
    bool HasEndDate()
    {
        return hasEndDate;
    }

    #region ISerializationCallbackReceiver
    /// <summary>
    /// Both dates are written out whatever the flags say. The flags alone decide whether they are
    /// used.
    /// </summary>
    public void OnBeforeSerialize()
    {
        DateTime time1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        TimeSpan ts = startDate - time1970;
        start = ts.TotalMilliseconds;

        ts = endDate - time1970;
        end = ts.TotalMilliseconds;
    }

    public void OnAfterDeserialize()
    {
        DateTime time1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        TimeSpan ts = TimeSpan.FromMilliseconds(start);
        startDate = time1970 + ts;

        ts = TimeSpan.FromMilliseconds(end);
        endDate = time1970 + ts;
    }
    #endregion
    
    public override void LoadConfig(string s)
    {
        base.LoadConfig(s);
        OnAfterDeserialize();
    }

    /// <summary>
    /// The server time is in seconds since 1970. The bounds are inclusive, so a time exactly at the
    /// start or end still counts as available.
    /// </summary>
    public bool IsAvailable(long server_seconds)
    {
        DateTime time1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        TimeSpan ts = TimeSpan.FromMilliseconds(server_seconds * 1000);
        DateTime now = time1970 + ts;
        if (hasStartDate && now < startDate)
            return false;
        if (hasEndDate && now > endDate)
            return false;

        return true;
    }
    
    /// <summary>
    /// Uses the raw millisecond field directly. For example, end 10,000,000 ms at server time 9,000
    /// s gives (10,000,000 − 9,000,000) / 1000 = 1000 seconds. The result turns negative once the
    /// end has passed, and it is 0 when there is no end date.
    /// </summary>
    public int GetSecondsToEndDate(long server_seconds)
    {
        if (hasEndDate)
            return (int)((end - (server_seconds * 1000)) / 1000);
        else
            return 0;
    }

}
