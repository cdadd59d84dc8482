/*
 * Plays the first reveal of the world map. Entering PreIntro stores the sun's intensity, sets it
 * to 0, and lets Update ease it back. The camera starts at the InTheClouds override and runs the
 * MapIntro override toward the campaign location, while every location starts hidden. Timed
 * Invokes then reveal the buildings and advance SM. Later states prompt the missions button and
 * show the quest screen; Finished clears highlight, UI and pulse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace Onboarding
{
	public class MapIntro : OnboardingStep
	{
		private Light SunLight;

		private float SunIntensity;

		public override bool SendEvent(string e)
		{
			// Map is withheld while OnboardingManager still returns an ElementalFirstDungeon step.
			if (e == "Map" && SingletonConfig<OnboardingManager>.Instance.GetStep<ElementalFirstDungeon>() != null)
			{
				return false;
			}
			if (e == "Map")
			{
				DisableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		private void ShowBuildings()
		{
			StartCoroutine(RevealMap());
		}

		private IEnumerator RevealMap()
		{
			foreach (MapLocation l in Singleton<WorldMap>.Instance.mapLocations)
			{
				l.SetTrigger("Appear");
				// Locations appear 0.1 s apart; with 10 locations the last starts 0.9 s after the
				// first.
				yield return new WaitForSeconds(0.1f);
			}
		}

		protected override void Update()
		{
			base.Update();
			if (SM.CurrentState == "PreIntro" && SunLight)
			{
				// The Lerp factor is deltaTime * 2; at 60 fps about 3.3% of the remaining gap
				// closes each frame, so the light approaches the stored value without a fixed end
				// time.
				SunLight.intensity = Mathf.Lerp(SunLight.intensity, SunIntensity, Time.deltaTime * 2f);
			}
		}

		protected override void LateUpdate()
		{
			base.LateUpdate();
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "PreIntro")
			{
				SunLight = Singleton<WorldMap>.Instance.Sun.GetComponentInChildren<Light>();
				if (SunLight)
				{
					SunIntensity = SunLight.intensity;
					SunLight.intensity = 0f;
				}
				MapLocation campaignLocation = Singleton<WorldMap>.Instance.mapLocations.Find((MapLocation x) => x.location == FrontEnd.MapLocation.Campaign);
				if (Singleton<WorldMap>.Instance.TouchCamera && campaignLocation)
				{
					if (Singleton<LetterBox>.Instance)
					{
						Singleton<LetterBox>.Instance.TurnOn(true);
					}
					Singleton<WorldMap>.Instance.TouchCamera.SetOverridePosition("InTheClouds", campaignLocation.gameObject);
					Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride("MapIntro", campaignLocation.gameObject, iTween.EaseType.easeInOutQuad);
					// Both delays come from the override's Time. For Time = 3, buildings start
					// appearing at 2.75 s and OnClickOk runs at 3.75 s. Neither is scheduled if
					// the camera or campaign location is missing.
					Invoke("ShowBuildings", Singleton<WorldMap>.Instance.TouchCamera.CameraOverrides["MapIntro"].Time - 0.25f);
					Invoke("OnClickOk", Singleton<WorldMap>.Instance.TouchCamera.CameraOverrides["MapIntro"].Time + 0.75f);
				}
				foreach (MapLocation mapLocation in Singleton<WorldMap>.Instance.mapLocations)
				{
					mapLocation.SetAnimState("Hidden");
				}
				foreach (DungeonSequenceLocation dungeonSequenceLocation in Singleton<WorldMap>.Instance.dungeonSequenceLocations)
				{
					dungeonSequenceLocation.SetAnimState("Hidden");
				}
				Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
			}
			else if (change.To == "Intro")
			{
				CreateNextConversation(OnClickOk);
			}
			else if (change.To == "PromptQuest")
			{
				CreateNextMessageUI(null);
				AddPulse(Singleton<FrontEnd>.Instance.missionsSideButton);
				// Hides the parent object of the quest lore text while the quest is being
				// prompted.
				Singleton<QuestUI>.Instance.loreText.transform.parent.gameObject.SetActive(false);
			}
			else if (change.To == "QuestScreen")
			{
				RemovePulse(Singleton<FrontEnd>.Instance.missionsSideButton);
				CreateNextMessageUI(null);
			}
			else if (change.To == "Finished")
			{
				DestroyHighlight();
				DestroyUIElement();
				// Clears the missions pulse again, in case QuestScreen was never entered.
				RemovePulse(Singleton<FrontEnd>.Instance.missionsSideButton);
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}
	}
}
