using UnityEngine;

/// <summary>
/// Starts Kongregate's sign-in; a signed-in user completes the login objective and binds this
/// device's progress.
/// </summary>
public class KongregateGameObject : Singleton<KongregateGameObject>
{
	public void Initialise(bool production)
	{
		KongregateAPI api = KongregateAPI.GetAPI();
		Debug.Log("Sign-in service initialised (" + (production ? "production" : "test") + "), guest: " + api.Services.IsGuest());
		if (!api.Services.IsGuest())
		{
			Session.ShouldCompleteKongregateLoginObjective = true;
			Session.Instance.BindSocialAccountIfNeeded();
		}
	}
}
