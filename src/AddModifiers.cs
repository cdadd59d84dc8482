/*
 * Rebuilds the Modifiers tag list from a caller's buff types plus this effect's own ModifierTypes,
 * and reports whether the list changed.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AddComponentMenu("Card/Effects/AddModifiers")]
public class AddModifiers : CardEffectBase, IDataChanged
{
	public List<BuffType> ModifierTypes;

	[ReadOnly]
	[JsonProperty("modifierTypes")]
	public List<string> Modifiers;

	public event GenericEventHandler OnDataChanged;

	public void DataChanged()
	{
	}

	public bool UpdateModifiers(List<BuffType> buff_types)
	{
		// Keeps the old list so the rebuilt one can be compared after Modifiers is cleared in
		// place.
		List<string> list = new List<string>();
		list.AddRange(Modifiers);
		Modifiers.Clear();
		foreach (BuffType buff_type in buff_types)
		{
			string tag = buff_type.GetTag();
			if (tag != string.Empty)
			{
				Modifiers.Add(tag);
			}
		}
		foreach (BuffType modifierType in ModifierTypes)
		{
			string tag2 = modifierType.GetTag();
			if (tag2 != string.Empty)
			{
				Modifiers.Add(tag2);
			}
		}
		bool result = false;
		// Order counts: [a,b] replacing [b,a] returns true.
		if (!Modifiers.SequenceEqual(list))
		{
			result = true;
		}
		return result;
	}
}
