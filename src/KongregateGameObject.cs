using UnityEngine;

// Starts the Kongregate service for the session. A signed-in Kongregate user completes the login
// objective and gets this device's progress bound to the account; a guest gets neither.
public class KongregateGameObject : Singleton<KongregateGameObject>
{
	public void Initialise(bool production)
	{
		KongregateAPI api = KongregateAPI.GetAPI();
		Debug.Log("Kongregate initialised (" + (production ? "production" : "test") + "), guest: " + api.Services.IsGuest());
		if (!api.Services.IsGuest())
		{
			Session.ShouldCompleteKongregateLoginObjective = true;
			Session.Instance.BindSocialAccountIfNeeded();
		}
	}
}
