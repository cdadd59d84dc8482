/*
 * Completes itself and destroys its GameObject in Start, so the step finishes as soon as it
 * spawns.
 */
using System;
using UnityEngine;
namespace Onboarding
{
	public class InstantCompleteStep : OnboardingStep
	{
		private void Start()
		{
			SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
			UnityEngine.Object.Destroy(base.gameObject);
		}

		public override bool SendEvent(string e)
		{
			return false;
		}
	}
}
