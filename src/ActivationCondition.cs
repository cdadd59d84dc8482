/*
 * Accepts a target when any of its active effects carries every tag in MustHaveTags, and otherwise
 * falls back to the base targeting check.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ActivationCondition : CardEffectBase
{
	[JsonProperty("allTargets")]
	public bool AllTargets;

	[JsonProperty("mustHaveTags")]
	public List<string> MustHaveTags;

	public override bool IsValidTarget(GameObject target, ref string text_tag, Card card)
	{
		EffectTarget effectTarget = target.GetComponent<EffectTarget>();
		if (effectTarget)
		{
			List<GameObject> activeEffects = effectTarget.GetActiveEffects();
			foreach (GameObject activeEffect in activeEffects)
			{
				Tags effectTags = activeEffect.GetComponent<Tags>();
				// An empty MustHaveTags list matches any active effect that has a Tags component.
				if (effectTags && effectTags.Names.Intersect(MustHaveTags).Count() == MustHaveTags.Count)
				{
					return true;
				}
			}
		}
		return base.IsValidTarget(target, ref text_tag, card);
	}
}
