/*
 * Formats a TimeSpan as text with localised unit labels.
 */
using System;
using UnityEngine;

public static class TimeSpanExtension
{
	public static string ToPrettyString(this TimeSpan span)
	{
		// Shows the two largest units starting from the first nonzero one, e.g. 1 day 5 hours 20
		// minutes prints only days and hours.
		if (span.Days > 0)
		{
			return $"{span.Days}{"TIME_SPAN_DAYS".Localise()} {span.Hours}{"TIME_SPAN_HOURS".Localise()}";
		}
		if (span.Hours > 0)
		{
			return $"{span.Hours}{"TIME_SPAN_HOURS".Localise()} {span.Minutes}{"TIME_SPAN_MINUTES".Localise()}";
		}
		if (span.Minutes > 0)
		{
			return $"{span.Minutes}{"TIME_SPAN_MINUTES".Localise()} {span.Seconds}{"TIME_SPAN_SECONDS".Localise()}";
		}
		return $"{span.Seconds}{"TIME_SPAN_SECONDS".Localise()}";
	}

	/// <summary>
	/// Reads the span's total milliseconds as a Unix time and reports how long ago that was in UTC.
	/// For example, 3 hours 40 minutes ago gives the hours text with 3. Anything under an hour uses
	/// minutes, and under a minute or in the future shows 0.
	/// </summary>
	public static string ToTimestampString(this TimeSpan span)
	{
		TimeSpan timeSpan = DateTime.UtcNow - FromUnixTime(span.TotalMilliseconds);
		string result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), 0);
		if ((int)Mathf.Floor((float)timeSpan.TotalSeconds) <= 0)
		{
			result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), 0);
		}
		else if ((int)Mathf.Floor((float)timeSpan.TotalMinutes) <= 0)
		{
			result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), 0);
		}
		else if ((int)Mathf.Floor((float)timeSpan.TotalHours) <= 0)
		{
			result = string.Format("GUILD_TIMESTAMP_MINUTES".Localise(), (int)Mathf.Floor((float)timeSpan.TotalMinutes));
		}
		else if ((int)Mathf.Floor((float)timeSpan.TotalDays) <= 0)
		{
			result = string.Format("GUILD_TIMESTAMP_HOURS".Localise(), (int)Mathf.Floor((float)timeSpan.TotalHours));
		}
		else
		{
			result = string.Format("GUILD_TIMESTAMP_DAYS".Localise(), (int)Mathf.Floor((float)timeSpan.TotalDays));
		}
		return result;
	}

	private static DateTime FromUnixTime(double milliseconds)
	{
		// The epoch is marked Utc so that the subtraction from UtcNow is consistent.
		return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
	}
}
