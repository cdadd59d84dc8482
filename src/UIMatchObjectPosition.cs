using UnityEngine;

/// <summary>
/// Keeps a UI element over a world object; alpha is its resting opacity, which callers ease fader
/// towards.
/// </summary>
public class UIMatchObjectPosition : MonoBehaviour
{
	public GameObject target;
	public float alpha = 1f;

	private CanvasGroup canvasGroup;

	public CanvasGroup fader
	{
		get
		{
			if (canvasGroup == null)
			{
				canvasGroup = GetComponent<CanvasGroup>();
				if (canvasGroup == null)
					canvasGroup = gameObject.AddComponent<CanvasGroup>();
			}
			return canvasGroup;
		}
	}

	void LateUpdate()
	{
		if (target)
			transform.position = target.transform.position;
	}
}
