using UnityEngine;

// A place on the battlefield that a combatant stands in.
public class GenericSlot : MonoBehaviour
{
	public virtual Combatant Occupant { get; set; }
}
