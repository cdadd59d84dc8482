using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Updates registered updatable objects with time based on the local system clock, rather than relying on
/// Unity's Update().
/// Delta time won't be accurate if there are greater gaps in time... if very precise measuring of deltatime is required
/// this could do with re-working.
/// </summary>
public class RealtimeManager : MonoBehaviour
{
    private struct TimerItem
    {
        public Action<int> updateFunc;

        public TimerItem (Action<int> update_func)
        {
            updateFunc = update_func;
        }
    }

    /// <summary>
    /// Start time, to which we are measuring time from.
    /// </summary>
    private DateTime startTime;
    /// <summary>
    /// The last duration we pushed updated time to in seconds,
    /// so we can get real-time lag (may be several frames) since our last update.
    /// We need it to update by time since startTime, so the time is always cumulative,
    /// rather than push a time between the last transmission time and the most recent time.
    /// </summary>
    private int lastTransmittedSeconds;
    private const int secondsInMinute = 60;
    private const int minutesInHour = 60;

    private List<System.Action<int>> Items = new List<System.Action<int>>();


    void Awake ()
    {
        // All elapsed time is measured from here, so a change to the system clock shifts every
        // later delta.
        startTime = DateTime.Now;
    }

    /// <summary>
    /// Add an update function, called every time this manager updates objects in update().
    /// </summary>
    public void Add (Action<int> update_func)
    {
        Items.Add(update_func);
    }

	/// <summary>
    /// Updates currently registered game elements with the correct amount of time, so even places where
    /// Update isn't run, are kept up to date.
    /// </summary>
    void Update()
    {
        // update real elapsed time to all that need it.
        TimeSpan elapsedGameTime = DateTime.Now.Subtract(startTime);
        // Flooring means a listener only ever hears whole seconds; the fraction carries over into
        // the next frame's elapsed time rather than being lost.
        int wholeSeconds = (int)Mathf.Floor((float)elapsedGameTime.TotalSeconds);

        //only update if there is a change in time (a second has past since our last transmission).
        if (wholeSeconds > lastTransmittedSeconds)
        {
			for (int item = 0; item < Items.Count; ++item)
			{
				// Listeners get the seconds since the last push, not the total. If several seconds
				// passed in one frame, e.g. 3 to 6, they receive 3 in a single call.
				Items[item].Invoke(wholeSeconds - lastTransmittedSeconds);
			}
            // Recorded after invoking, so a listener added during the loop still gets this frame's
            // delta, and the next push is measured from here.
            lastTransmittedSeconds = wholeSeconds;
        }
    }

    /// <summary>
    /// Returns given hours in seconds.
    /// </summary>
    public static int HoursToSeconds (int hours)
    {
        // Example: 2 hours gives 60 * 60 * 2 = 7200. Large hour counts can overflow int.
        return (secondsInMinute * minutesInHour * hours);
    }

    /// <summary>
    /// Returns given minutes in seconds.
    /// </summary>
    public static int MinutesToSeconds (int minutes)
    {
        return (secondsInMinute * minutes);
    }

    /// <summary>
    /// Returns a string version of a TimeSpan, with days included if the timespan is more than 1 days.
    /// </summary>
    /// <param name="ts">The timespan to parse.</param>
    public static string TimeSpanToString(TimeSpan ts)
    {
        // Spans under one day fall through to the default TimeSpan format.
        if (ts.Days > 0)
        {
            return string.Format(StringExtension.Localise("MB_EXPIRY_DAYS_HOURS"), ts.Days, ts.Hours);
        }
        return ts.ToString();
    }
}
