/*
 * Each frame, once Target is gone, finishes any card effect here and destroys this object.
 */
using UnityEngine;

public class DestroyOnGODestroyed : MonoBehaviour
{
	public GameObject Target;

	private void Update()
	{
		if (Target == null)
		{
			CardEffectBase effect = GetComponent<CardEffectBase>();
			if (effect)
			{
				effect.OnFinished();
			}
			Object.Destroy(base.gameObject);
		}
	}
}
