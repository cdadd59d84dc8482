using UnityEngine;

/// <summary>
/// Provides fake fog using the RenderSettings and Unity fog system instead of the more expensive GlobalFog
/// </summary>
[ExecuteInEditMode]
public class FastFog : MonoBehaviour
{
	public Color fogColor;
	public Color backgroundColor;
	public float startDist = 20;
	public float endDist = 50;

	GlobalFog ss_fog;
	Camera cam;

	/// <summary>
	/// We want to cache the background colour of the camera so that we can return to this when the ss_fog is being used,
	/// there may be a better way of handling this in the future.
	/// </summary>
	Color cachedBGColor;

	/// <summary>
	/// Uses Unity's cheap linear fog while GlobalFog is absent or disabled, and the camera's
	/// original background otherwise.
	/// </summary>
	void Awake()
	{
		ss_fog = GetComponent<GlobalFog>();
		cam = GetComponent<Camera>();
		// Captured at Awake so the background can be restored when GlobalFog is on or this is
		// disabled.
		cachedBGColor = cam.backgroundColor;
	}

	void Update ()
	{
		if ((ss_fog == null || ss_fog.enabled == false))
		{
			RenderSettings.fog = true;
			RenderSettings.fogColor = fogColor;
			RenderSettings.fogMode = FogMode.Linear;
			RenderSettings.fogStartDistance = startDist;
			RenderSettings.fogEndDistance = endDist;
			if (cam) {
				cam.backgroundColor = backgroundColor;
			}
		}
		else
		{
			RenderSettings.fog = false;
			if (cam) {
				cam.backgroundColor = cachedBGColor;
			}
		}
	}

	void OnDisable()
	{
		// Turns global fog off for the whole scene on disable.
		RenderSettings.fog = false;
		if (cam) {
			cam.backgroundColor = cachedBGColor;
		}
	}
}
