using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Config resource that effects attach to (cards, combatants, factions); keeps the effects added to
/// it.
/// </summary>
public abstract class EffectTarget : ConfigResource
{
	private List<GameObject> ActiveEffects = new List<GameObject>();

	public EffectTarget ParentEffectTarget { get; set; }

	protected virtual void Update()
	{
		ActiveEffects.RemoveAll(x => x == null);
	}

	public virtual void OnEffectAdded(GameObject effect)
	{
		if (effect && !ActiveEffects.Contains(effect))
		{
			ActiveEffects.Add(effect);
		}
	}

	public virtual void OnEffectRemoved(CardEffectBase effect)
	{
		if (effect)
		{
			ActiveEffects.Remove(effect.gameObject);
		}
	}

	public List<GameObject> GetActiveEffects()
	{
		return ActiveEffects.FindAll(x => x != null);
	}

	public List<T> GetActiveEffectsOfType<T>(bool exclude_permanent = false) where T : CardEffectBase
	{
		List<T> result = new List<T>();
		foreach (GameObject effect in ActiveEffects)
		{
			if (effect == null)
			{
				continue;
			}
			foreach (T component in effect.GetComponents<T>())
			{
				if (!exclude_permanent || !component.permanent)
				{
					result.Add(component);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// This target's active effects of type T, then its parent's (a card's owner, a combatant's
	/// faction), as a card's buffs count its owner's.
	/// </summary>
	public List<T> GetActiveEffectsOfTypeWithParent<T>(bool exclude_permanent = false) where T : CardEffectBase
	{
		List<T> result = GetActiveEffectsOfType<T>(exclude_permanent);
		if (ParentEffectTarget)
		{
			result.AddRange(ParentEffectTarget.GetActiveEffectsOfTypeWithParent<T>(exclude_permanent));
		}
		return result;
	}
}
