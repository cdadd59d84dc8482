/*
 * Moves the transform between the local position captured at initialisation and that position plus
 * hiddenOffset. Every public entry calls Initialise first, so showingPos is taken once from
 * wherever the object sits at that moment, even before Awake. Show and Hide only set a
 * transitioning state; Update then eases toward the target in unscaled time and snaps to it once
 * close.
 */
using UnityEngine;

/// <summary>
/// Slides a UI element between its showing position and a hidden offset; SetState jumps at once.
/// </summary>
public class UIShowHide : MonoBehaviour
{
	/// <summary>
	/// Where the element is in its show and hide transitions.
	/// </summary>
	public enum EState
	{
		Hidden,
		TransitioningIn,
		Showing,
		TransitioningOut,
	}

	[SerializeField] private EState initialState = EState.Hidden;
	[SerializeField] private Vector3 hiddenOffset = new Vector3(0f, -1000f, 0f);
	[SerializeField] private float speed = 8f;

	private EState state;
	private bool initialised;
	private float tweenSpeed;
	private Vector3 showingPos;

	public EState InitialState
	{
		get { return initialState; }
		set
		{
			// Before initialisation this only stores the value, which Initialise applies later.
			initialState = value;
			if (initialised)
				SetState(value);
		}
	}

	void Awake()
	{
		Initialise();
	}

	public void Initialise()
	{
		if (initialised)
			return;
		initialised = true;
		showingPos = transform.localPosition;
		SetState(initialState);
	}

	public EState GetState()
	{
		Initialise();
		return state;
	}

	public void SetState(EState new_state)
	{
		Initialise();
		// Passing a transitioning state starts a tween instead of jumping.
		if (new_state == EState.TransitioningIn)
			Show();
		else if (new_state == EState.TransitioningOut)
			Hide();
		else
		{
			state = new_state;
			transform.localPosition = new_state == EState.Showing ? showingPos : showingPos + hiddenOffset;
		}
	}

	public void SetInHiddenPos()
	{
		SetState(EState.Hidden);
	}

	public void Show()
	{
		TweenToShowingPos(speed);
	}

	public void Hide()
	{
		TweenToHiddenPos(speed);
	}

	public void TweenToShowingPos(float tween_speed)
	{
		Initialise();
		tweenSpeed = tween_speed;
		// An element already Showing stays put, though its tween speed is still replaced.
		if (state != EState.Showing)
			state = EState.TransitioningIn;
	}

	public void TweenToHiddenPos(float tween_speed)
	{
		Initialise();
		tweenSpeed = tween_speed;
		if (state != EState.Hidden)
			state = EState.TransitioningOut;
	}

	void Update()
	{
		if (state != EState.TransitioningIn && state != EState.TransitioningOut)
			return;
		Vector3 target = state == EState.TransitioningIn ? showingPos : showingPos + hiddenOffset;
		// Each frame covers a fixed share of the remaining distance, e.g. 8 × 0.016 = 0.128, so
		// motion slows near the end; the clamp stops overshoot on long frames.
		Vector3 pos = Vector3.Lerp(transform.localPosition, target, Mathf.Clamp01(tweenSpeed * Time.unscaledDeltaTime));
		// sqrMagnitude below 1 means within one unit, at which point the element snaps to the
		// target and the state settles.
		if ((pos - target).sqrMagnitude < 1f)
		{
			pos = target;
			state = state == EState.TransitioningIn ? EState.Showing : EState.Hidden;
		}
		transform.localPosition = pos;
	}
}
