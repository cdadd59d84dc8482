using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A team position; a summoner may reserve it (CombatantCastingInto), and ally positions carry
/// totem slots.
/// </summary>
public class CombatantSlot : GenericSlot
{
	public Combatant CombatantCastingInto { get; set; }
	public List<GenericSlot> TotemSlots = new List<GenericSlot>();

	public override Combatant Occupant
	{
		get { return base.Occupant; }
		set
		{
			base.Occupant = value;
			if (value)
			{
				CombatantCastingInto = null;
			}
		}
	}

	public bool IsFree()
	{
		return !Occupant && !CombatantCastingInto;
	}

	public void InitialiseTotemSlots(int count)
	{
		for (int i = 0; i < count; i++)
		{
			GameObject totem = new GameObject("TotemSlot" + i);
			totem.transform.SetParent(transform, false);
			TotemSlots.Add(totem.AddComponent<GenericSlot>());
		}
	}
}
