/*
 * Shows one progress event as a popup. ProgressEvents.Update sends it the event through
 * SetProgressEvent, and Start then activates its StateMachine. Entering "Active" fills the icon
 * and label. Moving from "Active" to "Inactive" notifies onboarding for mission and fame events,
 * then destroys the popup. Each late frame toggles the reward and mentor box and keeps the popup
 * drawn above its canvas siblings.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProgressEventUI : MonoBehaviour
{
	public TextMeshProUGUI mainLabel, keys;

	public Image icon;

	public GameObject reward, mentorBox;

	public TextMeshProUGUI mentorText;

	public void SetProgressEvent( ProgressEvents.ProgressEvent p )
	{
		ProgressEvent = p;
	}

	public ProgressEvents.ProgressEvent ProgressEvent {
		get;
		set;
	}

	void Start()
	{

		gameObject.GetComponent<StateMachine>().SendEvent("Activate");
	}

	void LateUpdate()
	{
		if (ProgressEvent.type == ProgressEvents.EventType.MissionComplete)
		{
			reward.SetActive(true);
		}
		else
		{
			reward.SetActive(false);
		}

		if(mentorBox)
		{
			// The mentor box is shown only while mentorText holds some text.
			mentorBox.SetActive(mentorText.text != string.Empty);
		}

		transform.SetAsLastSibling();
	}

	public void OnStateMachineStateChange( StateMachine.StateChange change )
	{
		if (change.To == "Active")
		{
			OnActivate();

			// The sprite list is indexed by the enum's integer value, so its entries must follow
			// the order of EventType.
			icon.sprite = Singleton<ProgressEvents>.Instance.eventSprites[(int)ProgressEvent.type];
			mainLabel.text = ProgressEvent.ToString();
		}
		else if (change.To == "Inactive" && change.From == "Active")
		{
			OnDeactivate();

			if(ProgressEvent.type == ProgressEvents.EventType.MissionComplete)
			{
				SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("MissionComplete");
			}

			if(ProgressEvent.type == ProgressEvents.EventType.FameLevel)
			{
				SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEvent("FameLevelUp");
			}

			// Destroying the popup makes ProgressEvents' current reference compare equal to null,
			// which lets the next queued event appear.
			GameObject.Destroy( gameObject );
		}
	}

	/// <summary>
	/// Invoked when the item becomes active
	/// </summary>
	public virtual void OnActivate()
	{
	}

	/// <summary>
	/// Invoked when the item is no longer active
	/// </summary>
	public virtual void OnDeactivate()
	{
	}
}
