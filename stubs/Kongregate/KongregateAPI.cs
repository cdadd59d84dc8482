// Stand-in for the Kongregate SDK entry point (sign-in and analytics service, not rebuilt here):
// it answers as a guest (not signed in, user id 0) unless the setting GAME_KONGREGATE_USER gives the
// id of a signed-in user; it has no purchases, and only logs what it is sent.
using System;
using System.Collections.Generic;

public class KongregateAPI : KongregateAPIQualifiedName
{
	static readonly KongregateAPI api = new KongregateAPI();

	public static new KongregateAPI GetAPI()
	{
		return api;
	}

	public ServicesApi Services { get; } = new ServicesApi();
	public AnalyticsApi Analytics { get; } = new AnalyticsApi();
	public StatsApi Stats { get; } = new StatsApi();
	public MobileApi Mobile { get; } = new MobileApi();

	internal static void Log(string text)
	{
		UnityEngine.Debug.Log("[Kongregate] " + text);
	}

	// Setting: the signed-in user's id (none or not a number: a guest).
	static long UserId => long.TryParse(Environment.GetEnvironmentVariable("GAME_KONGREGATE_USER"), out long id) && id > 0 ? id : 0;

	public class ServicesApi
	{
		public bool IsGuest()
		{
			return UserId == 0;
		}

		public long GetUserId()
		{
			return UserId;
		}
	}

	public class AnalyticsApi
	{
		// A signed-in user's "player_id" is their user id; a guest has no analytics identity, and no other
		// automatic property is kept here.
		public string GetAutoStringProperty(string name)
		{
			return name == "player_id" && UserId != 0 ? UserId.ToString() : string.Empty;
		}

		public void AddEvent(string name, Dictionary<string, object> payload)
		{
			Log("event " + name + " (" + (payload == null ? 0 : payload.Count) + " fields)");
		}

		public void StartPurchase(string productId, int quantity, Dictionary<string, object> eventData)
		{
			Log("start purchase " + productId + " x" + quantity);
		}

		public void FinishPurchase(string resultCode, string transactionId, Dictionary<string, object> eventData)
		{
			Log("finish purchase " + resultCode + " " + transactionId);
		}
	}

	public class StatsApi
	{
		public void Submit(string statName, long value)
		{
			Log("stat " + statName + " = " + value);
		}
	}

	public class MobileApi
	{
		// No Kongregate window exists here; a guest stays a guest (signing in is the setting).
		public void OpenKongregateWindow()
		{
			Log("OpenKongregateWindow: not available, still a guest");
		}
	}
}

// Session.cs names the entry point KongregateAPI.KongregateAPI.GetAPI() (the SDK's namespace-qualified
// form); this inherited member lets that path reach the same API object.
public class KongregateAPIQualifiedName
{
	public static KongregateAPIQualifiedName KongregateAPI { get; } = new KongregateAPIQualifiedName();

	public global::KongregateAPI GetAPI()
	{
		return global::KongregateAPI.GetAPI();
	}
}
