using UnityEngine;

/// <summary>
/// Panel of the current Pit event; it counts as open while its object is active.
/// </summary>
public class PitEventUI : MonoBehaviour
{
	static PitEventUI instance;

	void Awake()
	{
		instance = this;
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public static bool IsActive()
	{
		return instance != null && instance.gameObject.activeInHierarchy;
	}
}
