/*
 * Walks the player from the world map into the tavern to hire the ForcedArchetype hero, driven by
 * the state machine SM. While SM is Inactive the tavern map location stays disabled. In that state
 * Update either sends BreeInParty once the player already owns the archetype, or, once fame level
 * is above zero on the front end, closes the quest list and sends OnboardingManager
 * ObjectiveOpenTavernScreen. Later states spotlight the tavern and then its hero-hire sub-location
 * with one shared god-ray object, lock the camera, and advance through OnClickOk or OK events.
 * Outside Inactive, tavern heroes are restricted to ForcedArchetype.
 */
using System;
using UnityEngine;
namespace Onboarding
{
	public class HireBree : OnboardingStep, IDisableMapItems, IOverrideTavernHeroes
	{
		public Archetype ForcedArchetype;

		public Quest hireBreeQuest;

		public GameObject GodRayPrefab;

		/// <summary>
		/// Spotlight shared by the tavern and hero-hire pulses. It is created only when null, so a
		/// ray that still exists is reused and just tweened to the new target.
		/// </summary>
		private GameObject GodRay;

		/// <summary>
		/// Forwards e only when SM has a transition for it, and returns whether it did.
		/// </summary>
		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only the tavern is disabled, and only while SM is Inactive; every other location, and
		/// every other state, returns false.
		/// </summary>
		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			if (location == FrontEnd.MapLocation.Tavern)
			{
				if (SM.CurrentState == "Inactive")
				{
					return true;
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// Returns ForcedArchetype for both hiring and non-hiring calls and in every state.
		/// </summary>
		public Archetype GetAllowedArchetype(bool hiring)
		{
			return ForcedArchetype;
		}

		public bool RestrictTavernHeroes(bool hiring)
		{
			return SM.CurrentState != "Inactive";
		}

		protected override void Update()
		{
			base.Update();
			// Checked first, so a player who already has the archetype gets BreeInParty rather
			// than the tavern prompt. This runs every frame until SM leaves Inactive.
			if (SM.CurrentState == "Inactive" && Singleton<Session>.Instance.Player.HasArchetype(ForcedArchetype))
			{
				SendEvent("BreeInParty");
			}
			else if (SM.CurrentState == "Inactive" && Singleton<FrontEnd>.Instance && Singleton<Session>.Instance.Player.FameLevel > 0)
			{
				// Closes an open quest list with Back. ObjectiveOpenTavernScreen below is sent
				// only once QuestUI reports Inactive, and this block repeats each frame while SM
				// stays Inactive.
				if (Singleton<QuestUI>.Instance && Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState == "QuestList")
				{
					Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
				}
				if (Singleton<QuestUI>.Instance && Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive")
				{
					SingletonConfig<OnboardingManager>.Instance.SendEvent("ObjectiveOpenTavernScreen");
				}
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "PulseTavern" && Singleton<LetterBox>.Instance)
			{
				Singleton<LetterBox>.Instance.TurnOn(false);
				// If no tavern location is found, no ray or pulse is added, but the camera is
				// still locked and OnClickOk still fires.
				MapLocation tavernLocation = Singleton<WorldMap>.Instance.mapLocations.Find((MapLocation x) => x.location == FrontEnd.MapLocation.Tavern);
				if (tavernLocation)
				{
					if (GodRay == null)
					{
						GodRay = GameObject.Instantiate(GodRayPrefab);
						// Starts 9 units above the tavern, so the 1 second easeOutQuad tween below
						// drops it onto the building.
						GodRay.transform.position = tavernLocation.transform.position + new Vector3(0f, 9f, 0f);
					}
					iTween.MoveTo(GodRay, iTween.Hash("position", tavernLocation.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));
					AddPulse(tavernLocation.gameObject);
				}
				Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
				// Advances SM automatically 1.5 s after the pulse starts, which leaves the 1 s ray
				// descent time to finish.
				Invoke("OnClickOk", 1.5f);
			}
			if (change.To == "Intro")
			{
				// The conversation's OK runs OnClickOk to advance. The pulse and ray left from
				// PulseTavern are cleared below.
				CreateNextConversation(OnClickOk).LeaveLetterboxed = true;
				MapLocation tavernLocation = Singleton<WorldMap>.Instance.mapLocations.Find((MapLocation x) => x.location == FrontEnd.MapLocation.Tavern);
				RemovePulse(tavernLocation.gameObject);
				if (GodRay)
				{
					// Lifts the ray 9 units over 0.5 s. The 1 s delay on Destroy lets that tween
					// finish before the object goes.
					iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0f, 9f, 0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
					UnityEngine.Object.Destroy(GodRay, 1f);
				}
				Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
				Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride("MapZoomIn", tavernLocation.gameObject, iTween.EaseType.easeOutCubic);
			}
			else if (change.To == "ShowTavern")
			{
				MapLocation tavernLocation = Singleton<WorldMap>.Instance.mapLocations.Find((MapLocation x) => x.location == FrontEnd.MapLocation.Tavern);
				// Opens the tavern as if it had been clicked, then advances immediately without a
				// dialog.
				tavernLocation.OnClickFromCode(true);
				OnClickOk();
			}
			if (change.To == "PulseHeroHire")
			{
				if (Singleton<LetterBox>.Instance)
				{
					Singleton<LetterBox>.Instance.TurnOn(false);
					PathedMapLocation heroHireLocation = Singleton<WorldMap>.Instance.tavernSubLocations.Find((PathedMapLocation x) => x.location == FrontEnd.MapLocation.HeroHire);
					if (heroHireLocation)
					{
						if (GodRay == null)
						{
							GodRay = GameObject.Instantiate(GodRayPrefab);
							GodRay.transform.position = heroHireLocation.transform.position + new Vector3(0f, 9f, 0f);
						}
						iTween.MoveTo(GodRay, iTween.Hash("position", heroHireLocation.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));
						AddPulse(heroHireLocation.gameObject);
					}
					Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
					// This conversation's OK sends OK straight to SM instead of going through
					// OnClickOk.
					CreateNextConversation(delegate
					{
						SM.SendEvent("OK");
					}).LeaveLetterboxed = true;
				}
			}
			else if (change.To == "IntroHeroHire")
			{
				PathedMapLocation heroHireLocation = Singleton<WorldMap>.Instance.tavernSubLocations.Find((PathedMapLocation x) => x.location == FrontEnd.MapLocation.HeroHire);
				RemovePulse(heroHireLocation.gameObject);
				if (GodRay)
				{
					iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0f, 9f, 0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
					UnityEngine.Object.Destroy(GodRay, 1f);
				}
				Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
				// This state has no dialog; it clears the hero-hire pulse and ray and advances at
				// once.
				SM.SendEvent("OK");
			}
			else if (change.To == "ShowHeroHire")
			{
				CreateNextConversation(null);
				PathedMapLocation heroHireLocation = Singleton<WorldMap>.Instance.tavernSubLocations.Find((PathedMapLocation x) => x.location == FrontEnd.MapLocation.HeroHire);
				heroHireLocation.OnClickFromCode(true);
				// The camera is unlocked again once the hero-hire screen is open.
				Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = false;
				if (Singleton<TavernUI>.Instance != null)
				{
					// Hides the back button and hero board and stops the dimmer from taking clicks
					// while the train button is pulsed. Finished restores all three.
					Singleton<TavernUI>.Instance.backButton.gameObject.SetActive(false);
					Singleton<TavernUI>.Instance.dimmerButton.interactable = false;
					Singleton<TavernUI>.Instance.heroBoard.SetActive(false);
				}
				TrainArchetypeDialog trainDialog = Singleton<TavernUI>.Instance.content.GetComponentInChildren<TrainArchetypeDialog>();
				if (trainDialog)
				{
					AddPulse(trainDialog.trainButton.gameObject);
				}
			}
			else if (change.To == "Finished")
			{
				if (Singleton<TavernUI>.Instance != null)
				{
					Singleton<TavernUI>.Instance.backButton.gameObject.SetActive(true);
					Singleton<TavernUI>.Instance.dimmerButton.interactable = true;
					Singleton<TavernUI>.Instance.heroBoard.SetActive(true);
				}
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);
				DestroyUIElement();
				// Unity applies Destroy at the end of the frame, so the lines after it still run.
				UnityEngine.Object.Destroy(base.gameObject);
				if (Singleton<WorldMap>.Instance != null)
				{
					Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = false;
				}
				Singleton<TavernUI>.Instance.SM.SendEvent("Back");
				CreateNextConversation(null);
			}
		}

		/// <summary>
		/// Returns true for CanShowQuestScreen and InteractWithMap once SM has left Inactive. Any
		/// other event, or any event while Inactive, gives false.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (e == "CanShowQuestScreen" && SM.CurrentState != "Inactive")
			{
				return true;
			}
			if (SM.CurrentState != "Inactive" && e == "InteractWithMap")
			{
				return true;
			}
			return false;
		}
	}
}
