/*
 * Slides objective-progress toasts in from one screen edge, holds them while a progress bar counts
 * up, and slides them out. Each toast moves Inactive, PoppingIn, Displaying, PoppingOut, Finished:
 * iTween completion callbacks end the two slides and UpdateToast's countdown starts the exit.
 * ToastNotifier creates toasts or amends one already showing the same objective, pops them in one
 * at a time while OneAtATime is set and otherwise all at once in a stack, and destroys Finished
 * ones.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;

public class ToastNotificationBase : MonoBehaviour
{
	/// <summary>
	/// Shared by every toast, and also the time an amend restores.
	/// </summary>
	public static float DisplayTime = 2.0f;

	public RectTransform Content;

	protected float PopInTime = 0.3f;
	protected float PopOutTime = 0.3f;
	protected float RemainingDisplayTime = 0.0f;
	public bool PopFromRight;

	protected enum State { Inactive, PoppingIn, Displaying, PoppingOut, Finished }
	protected State CurrentState = State.Inactive;

	public void UpdateToast()
	{
		// Only Displaying is advanced here; the other states change through PopIn, PopOut and the
		// iTween callbacks.
		switch ( CurrentState )
		{
			case State.Displaying:
				{
					RemainingDisplayTime -= Time.deltaTime;
					if ( RemainingDisplayTime < 0 )
					{
						PopOut();
					}
					break;
				}
		}
	}

	public bool IsActive() { return CurrentState != State.Inactive; }
	public bool CanBeAmmended() { return CurrentState != State.PoppingOut && CurrentState != State.Finished; }
	public bool IsFinished() { return CurrentState == State.Finished; }

	public void InitialisePos()
	{
		Content.localPosition = new Vector3( GetXOffscreen(), 0, 0 );
	}

	/// <summary>
	/// With width 200 a left toast slides from -250 to 0 and a right toast from 50 to -200, so its
	/// right edge ends at the anchor.
	/// </summary>
	float GetXOffscreen()
	{
		if ( PopFromRight )
		{
			return 50;
		}
		return -( Content.rect.width + 50 );
	}

	float GetXOnscreen()
	{
		if ( PopFromRight )
		{
			return -Content.rect.width;
		}
		return 0;
	}

	public void PopIn()
	{
		CurrentState = State.PoppingIn;

		Content.localPosition = new Vector3( GetXOffscreen(), 0, 0 );
		// iTween calls UpdatePosition and FinishPopIn by name, so those methods must stay public
		// and keep their names.
		iTween.ValueTo( this.gameObject, iTween.Hash( "from", Content.localPosition, "to", new Vector3( GetXOnscreen(), 0, 0 ), "time", PopInTime, "onupdate", "UpdatePosition", "oncomplete", "FinishPopIn", "easetype", iTween.EaseType.easeInOutSine ) );

		// The countdown is set now but runs only once FinishPopIn sets Displaying.
		RemainingDisplayTime = DisplayTime;
	}

	protected void PopOut()
	{
		CurrentState = State.PoppingOut;

		iTween.ValueTo( this.gameObject, iTween.Hash( "from", Content.localPosition, "to", new Vector3( GetXOffscreen(), 0, 0 ), "time", PopOutTime, "onupdate", "UpdatePosition", "oncomplete", "FinishPopOut", "easetype", iTween.EaseType.linear ) );
	}

	public void UpdatePosition( Vector3 pos )
	{
		Content.localPosition = pos;
	}

	public void FinishPopIn()
	{
		CurrentState = State.Displaying;
	}

	public void FinishPopOut()
	{
		// Finished is what lets ToastNotifier destroy the object.
		Content.gameObject.SetActive( false );
		CurrentState = State.Finished;
	}

	virtual public bool IsValidToDisplay()
	{
		return true;
	}
}

public class ToastNotificationObjective : ToastNotificationBase
{
	public ObjectiveBase Objective { get; set; }
	public TextMeshProUGUI Description;
	public UnityEngine.UI.Image Progress;
	public TextMeshProUGUI ProgressText;
	public GameObject ProgressElements;

	float DisplayValue;
	int TargetValue;

	public void Initialise( ObjectiveBase objective, int prev_value, int new_value )
	{
		Objective = objective;
		// An override description is localised and hides the count text; otherwise Description is
		// shown as given.
		if ( Objective.OverrideDescription != string.Empty )
		{
			Description.text = Objective.OverrideDescription.Localise();
			ProgressText.gameObject.SetActive( false );
		}
		else
		{
			Description.text = Objective.Description;
		}

		DisplayValue = prev_value;
		TargetValue = new_value;

		UpdateProgress();
		InitialisePos();
	}

	public void Ammend( ObjectiveBase objective, int prev_value, int new_value )
	{
		// Only the target moves; the bar keeps easing from its current shown value and the display
		// countdown restarts.
		TargetValue = new_value;

		// Prolong its life a bit
		RemainingDisplayTime = DisplayTime;
	}

	void Update()
	{
		if ( CurrentState == State.Displaying )
		{
			// Counting starts only once the toast is fully on screen.
			DisplayValue = Mathf.Lerp( DisplayValue, TargetValue, Time.deltaTime * 5.0f );

			UpdateProgress();
		}
	}

	void UpdateProgress()
	{
		// Only round up to new number exactly as the fill bar arrives
		int rounded_value = (int) Mathf.Ceil( DisplayValue );
		// Fill and text both use the rounded-up value: going from 2 to 5 of 10, a shown 2.4
		// already reads 3/10 with fill 0.3.
		Progress.fillAmount = (float) rounded_value / (float) Objective.quantity;
		ProgressText.text = string.Format( "{0}/{1}", rounded_value, Objective.quantity );
	}

	override public bool IsValidToDisplay()
	{
		// Without an objective any toast may be shown.
		if ( Objective )
		{
			return Objective.IsValidToDisplayProgressNotification();
		}

		return base.IsValidToDisplay();
	}
}

public class ToastNotifier : MonoBehaviour
{

	public static ToastNotifier Instance;

	List<ToastNotificationBase> Messages;

	[UnityEngine.Serialization.FormerlySerializedAsAttribute("MissionToastPrefab")]
	public ToastNotificationObjective toastPrefab;
	public bool PopFromRight;
	public float Padding = 10;
	bool OneAtATime = true;

	private void Awake()
	{
		Instance = this;

		Messages = new List<ToastNotificationBase>();
	}

	void LateUpdate()
	{
	}

	public bool HasMessagesReadyToDisplay()
	{
		foreach ( ToastNotificationBase toast in Messages )
		{
			if ( toast.IsValidToDisplay() )
			{
				return true;
			}
		}
		return false;
	}

	void Update()
	{
		bool is_a_message_currently_active = false;
		// Active toasts are advanced first so the flag tells whether a new one may start.
		foreach ( ToastNotificationBase message in Messages )
		{
			if ( message.IsActive() )
			{
				message.UpdateToast();
				is_a_message_currently_active = true;
			}
		}

		if ( OneAtATime )
		{
			if ( !is_a_message_currently_active )
			{
				// Find an inactive one that can be displayed
				foreach ( ToastNotificationBase message in Messages )
				{
					// In one-at-a-time mode only the first valid inactive toast in list order pops
					// in, and only when none is active.
					if ( message.IsValidToDisplay() && !message.IsActive() )
					{
						message.PopIn();
						break;
					}
				}
			}
		}
		else
		{
			foreach ( ToastNotificationBase toast in Messages )
			{
				if ( toast.IsValidToDisplay() && !toast.IsActive() )
				{
					toast.PopIn();
				}
			}
		}

		// Reposition everything
		if ( !OneAtATime )
		{
			float accum = 0.0f;
			foreach ( ToastNotificationBase message in Messages )
			{
				if ( message.IsActive() )
				{
					// Stacked toasts ease to descending slots: heights 60 with padding 10 give y
					// 0, -70, -140.
					message.transform.localPosition = Vector3.Lerp( message.transform.localPosition, new Vector3( 0, accum, 0 ), Time.deltaTime * 10.0f );
					accum -= ( message.Content.rect.height + Padding );
				}
			}
		}

		// Clear dead messages
		for ( int i = Messages.Count - 1; i >= 0; i-- )
		{
			// Walking backwards keeps indices valid while finished toasts are destroyed and
			// removed.
			if ( Messages[i].IsFinished() )
			{
				GameObject.Destroy( Messages[i].gameObject );
				Messages.RemoveAt( i );
			}
		}
	}

	public void AddToast( ObjectiveBase objective, int prev_value, int new_value )
	{
		float offset = 0.0f;
		if ( !OneAtATime )
		{
			// In stacked mode a new toast starts below every displayable toast, Finished ones
			// included until they are cleared.
			foreach ( ToastNotificationBase toast in Messages )
			{
				if ( toast.IsValidToDisplay() )
				{
					offset -= ( toast.Content.rect.height + Padding );
				}
			}
		}

		if ( toastPrefab )
		{
			// If a thingo already exists with this ID, don't spawn a new one
			ToastNotificationBase already_exists = Messages.Find((ToastNotificationBase x) => {
				ToastNotificationObjective x_as_thingo = x as ToastNotificationObjective;
				// A toast for the same objective Id is amended while it is not yet leaving; once
				// it pops out a fresh toast is spawned.
				if (x_as_thingo && x_as_thingo.Objective.Id == objective.Id && x_as_thingo.CanBeAmmended())
				{
					return true;
				}
				return false;
			});
			if (already_exists)
			{
				(already_exists as ToastNotificationObjective).Ammend(objective, prev_value, new_value);
			}
			else
			{
				GameObject clone = Instantiate(toastPrefab.gameObject);
				// Passing false keeps the prefab's local layout under this notifier.
				clone.transform.SetParent(transform, false);
				clone.transform.localPosition = new Vector3(0, offset, 0);
				ToastNotificationObjective clone_script = clone.GetComponent<ToastNotificationObjective>();
				if (clone_script)
				{
					clone_script.PopFromRight = PopFromRight;
					clone_script.Initialise(objective, prev_value, new_value);
					Messages.Add(clone_script);
				}
			}
		}
	}
}
