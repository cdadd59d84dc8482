/*
 * Second evolution step, which sends the player to the Apothecary. EvoSecondStep spotlights and
 * pulses the apothecary with a god ray and locks the camera. GoToApothecary removes them, starts
 * OpenEvoUI and shows the next conversation. OpenEvoUI opens the apothecary and the evolution card
 * list. Finished completes the step with a callback showing the EvoThirdStep rewards. Unlike the
 * first step, only Map is withheld while the Apothecary is unavailable or daily login is pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace Onboarding
{
	public class NewEvoOnboarding2 : OnboardingStep
	{
		public GameObject GodRayPrefab;

		public GameObject evoStep1Prefab;

		private GameObject GodRay;

		public override bool SendEvent(string e)
		{
			bool dailyLoginPending = SingletonConfig<DailyLogin>.Instance && (SingletonConfig<DailyLogin>.Instance.CanShowDailyLoginCalendar() || !Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(SingletonConfig<DailyLogin>.Instance.onboardingStepRequirement));
			if (e == "Map" && (!FrontEnd.IsLocationAvailable(FrontEnd.MapLocation.Apothecary) || dailyLoginPending))
			{
				return false;
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "EvoSecondStep")
			{
				CreateNextConversation(OnClickOk);
				MapLocation apothecary = Singleton<WorldMap>.Instance.mapLocations.Find((MapLocation x) => x.location == FrontEnd.MapLocation.Apothecary);
				if (apothecary)
				{
					if (GodRay == null)
					{
						GodRay = GameObject.Instantiate(GodRayPrefab);
						// Starts 9 units above the apothecary, so the 1 s easeOutQuad tween drops
						// it onto the building.
						GodRay.transform.position = apothecary.transform.position + new Vector3(0f, 9f, 0f);
					}
					iTween.MoveTo(GodRay, iTween.Hash("position", apothecary.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));
					AddPulse(apothecary.gameObject);
				}
				Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
			}
			else if (change.To == "GoToApothecary")
			{
				MapLocation apothecary = Singleton<WorldMap>.Instance.mapLocations.Find((MapLocation x) => x.location == FrontEnd.MapLocation.Apothecary);
				RemovePulse(apothecary.gameObject);
				if (GodRay)
				{
					iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0f, 9f, 0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
					// The ray rises for 0.5 s and is destroyed after 1 s, so the tween completes
					// first.
					UnityEngine.Object.Destroy(GodRay, 1f);
				}
				StartCoroutine(OpenEvoUI());
				CreateNextConversation(OnClickOk);
			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();
				SingletonConfig<OnboardingManager>.Instance.CompleteStep(this, delegate
				{
					Singleton<EvoOnboardingUI>.Instance.ShowRewards("EvoThirdStep");
				});
				UnityEngine.Object.Destroy(base.gameObject);
			}
		}

		private IEnumerator OpenEvoUI()
		{
			Card cardToEvo = null;
			RewardContainer[] rewardContainers = evoStep1Prefab.GetComponents<RewardContainer>();
			// Takes the first container, in GetComponents order, that holds either a card or an
			// on-demand card.
			foreach (RewardContainer container in rewardContainers)
			{
				if (container.IsCard())
				{
					cardToEvo = container.card;
					break;
				}
				if (container.IsOnDemandCard())
				{
					if (!container.onDemandCard.IsLoaded)
					{
						// ConnectingUI is pushed before loading and popped after it; the coroutine
						// waits frame by frame, and keeps waiting as long as IsLoaded stays false.
						Singleton<ConnectingUI>.Instance.Push();
						StartCoroutine(container.onDemandCard.Load(this));
						while (!container.onDemandCard.IsLoaded)
						{
							yield return new WaitForEndOfFrame();
						}
						Singleton<ConnectingUI>.Instance.Pop();
					}
					cardToEvo = container.onDemandCard.GetReference().GetComponent<Card>();
					break;
				}
			}
			MapLocation apothecary = Singleton<WorldMap>.Instance.mapLocations.Find(new Predicate<MapLocation>((MapLocation x) => x.location == FrontEnd.MapLocation.Apothecary));
			// Opens the apothecary as if it had been clicked, then switches the evolution UI to
			// its card list.
			apothecary.OnClickFromCode(true);
			Singleton<EvolutionUI>.Instance.SM.SendEvent("CardList");
		}
	}
}
