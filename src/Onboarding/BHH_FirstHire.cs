/*
 * Runs the first-hire tutorial: a camera intro over the world map, a conversation, then hero
 * management opened in hire mode with the other controls disabled or hidden. IsAllowedToHire
 * limits hiring to HireableArchetypes. The map intro schedules OnClickOk and DestroyUIElement from
 * the MapIntro camera override's duration, so the next state follows the camera move. The step
 * reports completion on HeroHired; on Finished it restores camera movement and destroys itself.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	public class BHH_FirstHire : OnboardingStep, IOverrideHireableHeroes
	{
		/// <summary>
		/// Full-screen text shown over the map intro and removed by the timed DestroyUIElement.
		/// </summary>
		public GameObject FullscreenTextPrefab;
		public List<Archetype> HireableArchetypes;

		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		void ShowBuildings()
		{
			StartCoroutine(RevealMap());
		}

		/// <summary>
		/// Compares Ids; an empty list allows no archetype.
		/// </summary>
		public bool IsAllowedToHire(Archetype a)
		{
			for (int i = 0; i < HireableArchetypes.Count; i++)
			{
				if (HireableArchetypes[i].Id == a.Id)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Fires Appear on each location 0.1 s apart; for example, ten locations finish about 1 s
		/// after the first one appears.
		/// </summary>
		IEnumerator RevealMap()
		{
			foreach (MapLocation l in Singleton<WorldMap>.Instance.mapLocations)
			{
				l.SetTrigger("Appear");
				yield return new WaitForSeconds(0.1f);
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "MapIntro")
			{
				UIElementInstance = Instantiate(FullscreenTextPrefab);
				// Passing false keeps the prefab's local layout when it is parented to the
				// onboarding layer.
				UIElementInstance.transform.SetParent(Singleton<FrontEnd>.Instance.OnboardingUILayer, false);
				// Uses the location of type Campaign; the camera intro and timed callbacks run
				// only if it and a touch camera exist.
				MapLocation town = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
				if (Singleton<WorldMap>.Instance.TouchCamera && town)
				{
					if (Singleton<LetterBox>.Instance)
					{
						Singleton<LetterBox>.Instance.TurnOn(true);
					}
					Singleton<WorldMap>.Instance.TouchCamera.SetOverridePosition("InTheClouds", town.gameObject);
					Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride("MapIntro", town.gameObject, iTween.EaseType.easeInOutQuad);
					// With a MapIntro time of 4 s, the text is removed at 3 s and OnClickOk fires
					// at 4.25 s.
					Invoke("OnClickOk", Singleton<WorldMap>.Instance.TouchCamera.CameraOverrides["MapIntro"].Time + 0.25f);
					Invoke("DestroyUIElement", Singleton<WorldMap>.Instance.TouchCamera.CameraOverrides["MapIntro"].Time - 1.0f);
				}
				// Camera movement stays locked until Finished.
				Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
			}
			else if (change.To == "Conversation")
			{
				CreateConversationUI(0, OnClickOk);
			}
			else if (change.To == "OpenHeroManagement")
			{
				if (Singleton<LetterBox>.Instance)
				{
					Singleton<LetterBox>.Instance.TurnOff(true);
				}
				// The letterbox from the intro is switched off before the screen opens in hire
				// mode.
				Singleton<HeroManagementUI>.Instance.Open(HeroManagementUI.EMode.Hire, null);
			}
			else if (change.To == "HeroManagementOpened")
			{
				CreateConversationUI(1);
				// The cards, talents, train and hire buttons are disabled, and the skills and
				// cards sections are hidden.
				DisableButton(Singleton<HeroManagementUI>.Instance.cardsButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.talentsButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.trainArchetype.trainButton.gameObject);
				DisableButton(Singleton<HeroManagementUI>.Instance.hireButton.gameObject);
				Singleton<HeroManagementUI>.Instance.SkillsHidden = true;
				Singleton<HeroManagementUI>.Instance.CardsHidden = true;
			}
			else if (change.To == "HeroHired")
			{

				// The back button is disabled, so the conversation callback's Back call is the way
				// out; the step is completed right away rather than when the conversation ends.
				DisableButton(Singleton<HeroManagementUI>.Instance.backButton.gameObject);
				CreateConversationUI(2, () =>
				{
					Singleton<HeroManagementUI>.Instance.Back();
				});
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
			}
			else if (change.To == "Finished")
			{
				DestroyTapHere();
				DestroyUIElement();
				Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = false;
				Destroy(gameObject);
			}
		}

		/// <summary>
		/// Map interaction and hero-card taps return true only after the step has left Inactive;
		/// AllowCompletionScreen and FirstHire always return true.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (SM.CurrentState != "Inactive")
			{
				if (e == "CanTapHeroManagementCards")
				{
					return true;
				}
				if (e == "InteractWithMap")
				{
					return true;
				}
			}
			if (e == "AllowCompletionScreen")
			{
				return true;
			}
			if (e == "FirstHire")
			{
				return true;
			}
			return false;
		}

		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			return false;
		}
	}
}
