/*
 * Fades a CanvasGroup between transparent (coverage 0) and opaque (1) in unscaled time, so it also
 * runs while the game is paused. Begin shows only the child named after the transition and sets
 * the target; Update moves coverage toward it.
 */
using UnityEngine;

/// <summary>
/// Covers (TransitionTo) and uncovers (TransitionFrom) the screen with a fade, showing the child
/// named after it.
/// </summary>
public class ScreenTransition : MonoBehaviour
{
	[SerializeField] private float duration = 0.4f;

	private CanvasGroup group;
	/// <summary>
	/// Starts at 0, so the screen begins uncovered until TransitionTo is called.
	/// </summary>
	private float coverage;
	private float target;
	private float speed;

	void Awake()
	{
		group = GetComponent<CanvasGroup>();
		if (group == null)
			group = gameObject.AddComponent<CanvasGroup>();
		Apply();
	}

	public void TransitionTo(string transition_name, float time = -1f)
	{
		Begin(transition_name, 1f, time);
	}

	public void TransitionFrom(string transition_name, float time = -1f)
	{
		Begin(transition_name, 0f, time);
	}

	public bool IsTransitioning()
	{
		return coverage != target;
	}

	void Begin(string transition_name, float new_target, float time)
	{
		foreach (Transform child in transform)
			child.gameObject.SetActive(child.name == transition_name);
		target = new_target;
		// A negative time uses duration, e.g. 0.4 s gives a speed of 2.5 per second; the 0.0001
		// floor keeps a zero time from dividing by zero.
		speed = 1f / Mathf.Max(time < 0f ? duration : time, 0.0001f);
	}

	void Update()
	{
		coverage = Mathf.MoveTowards(coverage, target, speed * Time.unscaledDeltaTime);
		Apply();
	}

	void Apply()
	{
		if (group == null)
			return;
		group.alpha = coverage;
		// Input is blocked whenever the screen is even partly covered.
		group.blocksRaycasts = coverage > 0f;
	}
}
