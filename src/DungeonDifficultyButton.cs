using UnityEngine;

// A difficulty button of the dungeons screen, with the lock shown over it.
public class DungeonDifficultyButton : MonoBehaviour
{
	public GameObject Lock;
}
