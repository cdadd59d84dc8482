using UnityEngine;

/// <summary>
/// A difficulty button of the dungeons screen, with the lock shown over it.
/// </summary>
public class DungeonDifficultyButton : MonoBehaviour
{
	public GameObject Lock;
}
