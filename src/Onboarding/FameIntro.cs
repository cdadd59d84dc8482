/*
 * Completes once the player is past fame level 0 and a fame-level progress popup with mentor text
 * is showing, writing this step's first message into that popup. Clicking OK removes the step's
 * own message and completes it too.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class FameIntro : OnboardingStep
	{
		public override bool SendEvent(string e)
		{
			// Rejects every event, so only Update and OnClickOk can finish this step.
			return false;
		}

		protected override void Update()
		{
			base.Update ();

			if (Singleton<Session>.Instance.Player.FameLevel > 0 &&
				Singleton<ProgressEvents>.Instance && 
				Singleton<ProgressEvents>.Instance.CurrentEventUI)
			{
				ProgressEventUI proUI = Singleton<ProgressEvents>.Instance.CurrentEventUI.GetComponent<ProgressEventUI>();

				if (proUI && proUI.ProgressEvent != null &&
					proUI.ProgressEvent.type == ProgressEvents.EventType.FameLevel &&
					proUI.mentorText)
				{
					proUI.mentorText.text = Messages [0].BodyText.Localise ();

					SingletonConfig<OnboardingManager>.Instance.CompleteStep (this);
					Destroy (gameObject);
				}
			}
		}

		protected override void OnClickOk()
		{
			DestroyUIElement();
			SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
			Destroy(gameObject);
		}
	}
}
