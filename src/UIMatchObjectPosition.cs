using UnityEngine;

// Keeps a UI element over a world object (target) each frame. alpha is the element's resting
// opacity; callers ease fader towards it.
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
