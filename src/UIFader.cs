/*
 * Fades a CanvasGroup's alpha with a four-state machine that is advanced in Update. FadeIn and
 * FadeOut start a timed fade, and Show chains a fade-in, a hold for a set time, and a fade-out.
 * Unscaled time keeps fades running while the game's time scale is zero.
 */
using UnityEngine;

public class UIFader : MonoBehaviour
{
	CanvasGroup CG;
	State CurrentState;
	float FadeTime;
	float DisplayTime;
	float FadeOutTime;

	enum State {FadedOut, FadedIn, FadingOut, FadingIn};
	
	void Awake()
	{
		FadeTime = 0;
		DisplayTime = -1;
		CG = GetComponent<CanvasGroup>();
		if (CG)
		{
			// Any visible starting alpha snaps to fully in.
			if (CG.alpha <= 0)
				CurrentState = State.FadedOut;
			else
			{
				CG.alpha = 1;
				CurrentState = State.FadedIn;
			}
		}
	}

	public bool IsFadedOut()
	{
		return CurrentState == State.FadedOut;
	}
	public bool IsFadedIn()
	{
		return CurrentState == State.FadedIn;
	}

	public void FadeIn(float time)
	{
		if (CurrentState != State.FadedIn)
		{
			FadeTime = time;
			CurrentState = State.FadingIn;
			// Cancels a pending hold. Show sets DisplayTime after calling this, so its timer
			// survives.
			DisplayTime = -1;
		}
	}

	public void FadeOut(float time)
	{
		if (CurrentState != State.FadedOut)
		{
			FadeTime = time;
			CurrentState = State.FadingOut;
			DisplayTime = -1;
		}
	}

	public void Show(float fade_in_time, float display_time, float fade_out_time)
	{
		FadeIn(fade_in_time);
		DisplayTime = display_time;
		FadeOutTime = fade_out_time;
	}
	
	
	void Update ()
	{
		if (CG)
		{
			switch (CurrentState)
			{
				case State.FadingIn:
				{
					if (FadeTime > 0)
						CG.alpha += Time.unscaledDeltaTime / FadeTime;
					else
						CG.alpha = 1;

					if (CG.alpha >= 1)
					{
						CG.alpha = 1;
						CurrentState = State.FadedIn;
					}

					break;
				}

				case State.FadingOut:
				{
					if (FadeTime > 0)
						CG.alpha -= Time.unscaledDeltaTime / FadeTime;
					else
						CG.alpha = 0;

					if (CG.alpha <= 0)
					{
						CurrentState = State.FadedOut;
						CG.alpha = 0;
					}

					break;
				}

				case State.FadedIn:
				{
					// A negative value means no hold is pending, so the fader stays shown.
					if (DisplayTime >= 0)
					{
						DisplayTime -= Time.unscaledDeltaTime;
						if (DisplayTime <= 0)
							FadeOut(FadeOutTime);
					}

					break;
				}
			}
		}
	}
}
