/*
 * Leads the player to the bounty board on the world map and through picking the first bounty. Each
 * state change runs the next piece: a conversation, then a god ray dropped onto the bounty board
 * tile with a pulse and a locked camera. Next the bounties screen opens after BountyManager pulls
 * its data, the first bounty card pulses and its click is hooked, and more conversations follow.
 * HandleBountyButtonClicked advances the state machine and restricts the party to the onboarding
 * archetype until Finished clears it.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Onboarding
{
	public class BountyIntro : OnboardingStep, IDisableMapItems
	{
		public GameObject GodRayPrefab;

		/// <summary>
		/// Spawned from GodRayPrefab in PulseBountyBoard. In PulseBountyCard it is moved back up
		/// and destroyed one second later.
		/// </summary>
		private GameObject GodRay;

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			switch (change.To)
			{
				case "BountyBoardIntro":
					// Only choices 1 and 2 advance the state with "OK"; any other choice index
					// leaves the state unchanged.
					CreateNextConversation(null, delegate (int i)
					{
						if (i == 1 || i == 2)
							SM.SendEvent("OK");
					});
					break;
				case "PulseBountyBoard":
					PathedMapLocation bountyBoardTile = WorldMap.Instance.tavernSubLocations.Find(x => x.location == FrontEnd.MapLocation.Bounty);

					if (bountyBoardTile)
					{
						// An existing ray is reused if the state is entered again. A new ray
						// spawns 9 units (1.5 * 6) above the tile and eases down onto it over one
						// second.
						if (GodRay == null)
						{
							GodRay = Instantiate(GodRayPrefab);
							GodRay.transform.position = bountyBoardTile.transform.position + new Vector3(0, 1.5f * 6, 0);
						}

						iTween.MoveTo(GodRay, iTween.Hash("position", bountyBoardTile.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));
						AddPulse(bountyBoardTile.gameObject);
					}

					// Camera movement stays locked until Finished, even when no bounty tile is
					// found.
					WorldMap.Instance.TouchCamera.DisableMovement = true;
					break;
				case "OpenBountyBoard":
					PathedMapLocation bountyBoard = WorldMap.Instance.tavernSubLocations.Find(x => x.location == FrontEnd.MapLocation.Bounty);
					if (bountyBoard)
					{
						// The bounties screen opens and "OK" is sent only from Pull's callback, so
						// the state machine waits for that data.
						SingletonConfig<BountyManager>.Instance.Pull(() =>
						{
							Singleton<BountiesUI>.Instance.Open();
							SM.SendEvent("OK");
						});
					}

					// This does not wait for the Pull callback. It hides the back button and
					// disables the dimmer so the screen cannot be dismissed during the step.
					if (Singleton<BountiesUI>.Instance != null)
					{
						Singleton<BountiesUI>.Instance.BackButton.gameObject.SetActive(false);
						Singleton<BountiesUI>.Instance.DimmerButton.interactable = false;
					}
					break;
				case "PulseBountyCard":

					if (Singleton<LetterBox>.Instance)
					{
						Singleton<LetterBox>.Instance.TurnOn(false);
					}

					PathedMapLocation bountyBoard2 = WorldMap.Instance.tavernSubLocations.Find(x => x.location == FrontEnd.MapLocation.Bounty);

					if (bountyBoard2)
					{
						RemovePulse(bountyBoard2.gameObject);

						if (GodRay)
						{
							// Reverses the drop: the ray rises 9 units over half a second and is
							// destroyed after one second, after the move has ended.
							iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0, 1.5f * 6f, 0), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
							Destroy(GodRay, 1f);
						}
					}


					CreateNextConversation(null, null);

					// The click handler is added only if a first card exists and has a Button. The
					// pulse is added only while BountyManager lists at least one available bounty.
					GameObject bountyCard = Singleton<BountiesUI>.Instance.GetFirstBountyCard();
					Button bountyBtn = bountyCard == null ? null : bountyCard.GetComponent<Button>();
					if (bountyBtn)
						bountyBtn.onClick.AddListener(HandleBountyButtonClicked);

					if (SingletonConfig<BountyManager>.Instance.AvailableBounties.Count > 0)
					{
						AddPulse(Singleton<BountiesUI>.Instance.GetFirstBountyCard());
					}


					break;
				case "Team":
					CreateNextConversation(null, null);

					break;
				case "TheJoke":
					// The step is recorded as complete on entering TheJoke, before its last
					// conversation and before Finished.
					SingletonConfig<OnboardingManager>.Instance.CompleteStep(this);

					CreateNextConversation(null, null);

					break;
				case "Finished":
					// Undoes the camera lock, party restriction and BountiesUI locks, then
					// destroys this step and leaves the bounties screen.
					WorldMap.Instance.TouchCamera.DisableMovement = false;
					Singleton<FrontEnd>.Instance.teamOrderWindow.ClearPartyRestriction();

					if (Singleton<BountiesUI>.Instance != null)
					{
						Singleton<BountiesUI>.Instance.BackButton.gameObject.SetActive(true);
						Singleton<BountiesUI>.Instance.DimmerButton.interactable = true;
					}

					DestroyUIElement();
					Destroy(gameObject);
					Singleton<BountiesUI>.Instance.ClearUI();
					Singleton<BountiesUI>.Instance.Back();

					break;
			}
		}

		/// <summary>
		/// Sends BountyCardClicked, limits the team to BountyOnboardingArchetype, then removes
		/// itself from the card's click listeners so later clicks do not repeat this.
		/// </summary>
		private void HandleBountyButtonClicked()
		{
			SM.SendEvent("BountyCardClicked");

			Singleton<FrontEnd>.Instance.teamOrderWindow.SetPartyRestriction(Quest.PartyRequirement.SpecificArchetype, 
				SingletonConfig<BountyManager>.Instance.BountyOnboardingArchetype);

			GameObject bountyCard = Singleton<BountiesUI>.Instance.GetFirstBountyCard();
			Button bountyBtn = bountyCard.GetComponent<Button>();
			if (bountyBtn)
				bountyBtn.onClick.RemoveListener(HandleBountyButtonClicked);
		}

		/// <summary>
		/// No map location is ever disabled by this step.
		/// </summary>
		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			return false;
		}

		public override bool SendEvent(string eventName)
		{
			if (SM.HasTransition(eventName))
			{
				SM.SendEvent(eventName);
				return true;
			}

			return false;
		}

		public override bool NeedsToComplete(string stepName)
		{
			return stepName == "BountyOnboarding";
		}
	}
}
