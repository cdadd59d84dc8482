/*
 * Stores one pending local notification per owner, with a fire time and body text; adding for an
 * existing owner replaces its entry. When the app pauses the stored entries are cleared, and when
 * it resumes the in-flight list is cleared.
 */
using UnityEngine;
using System.Collections.Generic;

public class NotificationManager : Singleton<NotificationManager>
{
	private class NotificationConfiguration
	{
		public System.DateTime fireDate;
		public string bodyText;
	};

	private Dictionary<string, NotificationConfiguration> localNotificationConfigurations = new Dictionary<string, NotificationConfiguration>();
	private List<int> localNotificationsInFlight = new List<int>();
	/// <summary>
	/// False from Start onward; holds the last value passed to OnApplicationPause.
	/// </summary>
	private bool Paused
	{
		get;
		set;
	}

	void Start()
	{
		Paused = false;
	}
	

	void OnApplicationPause(bool p)
	{
		Paused = p;

		if (Paused)
		{
			foreach (string owner in localNotificationConfigurations.Keys)
			{
				// We need to be notified before the daily awards become available
				if (owner == DailyLogin.Instance.notificationOwner)
				{
					double num_seconds = localNotificationConfigurations[owner].fireDate.Subtract(System.DateTime.Now).TotalSeconds;
					if (num_seconds < 600)
					{
						continue;
					}
				}
			}
			localNotificationConfigurations.Clear();
		}
		else
		{
			localNotificationsInFlight.Clear();
		}
	}
	
	public void AddLocalNotification(string owner, string body, System.DateTime fire_date)
	{
		NotificationConfiguration config = new NotificationConfiguration();

		config.fireDate = fire_date;
		config.bodyText = body;
		
		localNotificationConfigurations[owner] = config;
	}
	
	/// <summary>
	/// Removing an owner that has no entry does nothing.
	/// </summary>
	public void RemoveLocalNotification(string owner)
	{
		if (localNotificationConfigurations.ContainsKey(owner))
		{
			localNotificationConfigurations.Remove(owner);
		}
	}
}
