using UnityEngine;

/// <summary>
/// Marks a map object shown only by day (DayTime true) or only by night; WorldMap switches them.
/// </summary>
public class DayNightActivation : MonoBehaviour
{
	public bool DayTime;
}
