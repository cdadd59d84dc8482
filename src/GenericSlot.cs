using UnityEngine;

/// <summary>
/// A place on the battlefield that a combatant stands in.
/// </summary>
public class GenericSlot : MonoBehaviour
{
	public virtual Combatant Occupant { get; set; }
}
