/*
 * Drives an onboarding overlay from a StateMachine on the same GameObject. Entering "Onboarding"
 * starts a coroutine that fills a preview area with reward objects built from the RewardContainer
 * components on a prefab. Entering "RewardPopUp" spawns a reward pop-up under the overlay. An
 * ActivationController shows the overlay and its panel from conditions that read the current state
 * and the populated flag, so both stay hidden until population finishes. ShowRewards stores an
 * optional step event, which the pop-up's dismiss callback forwards to the onboarding manager
 * before deactivating the machine.
 */
using System.Collections;
using System.Collections.Generic;
using Onboarding;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EvoOnboardingUI : Singleton<EvoOnboardingUI>
{
	public Button collectRewardsButton;

	public GameObject ui;
	public GameObject onboardingPanel;

	public GameObject rewardsPreview;
	public GameObject rewardsPopUpPrefab;

	public GameObject text1;
	public TextMeshProUGUI text2;

	public GameObject evoStep1Prefab;

	private StateMachine _SM;
	public List<OnboardingStep> evoSteps;

	private bool populated = false;
	private string nextStep = null;

	private ActivationController activation = new ActivationController();

	public StateMachine SM
	{
		get { return _SM; }
	}

	protected override void Awake()
	{
		base.Awake();
		_SM = GetComponent<StateMachine>();
	}

	public void Start()
	{
		// The conditions read _SM, which Awake assigns, and both require populated, which only
		// PopulateRewards sets.
		activation.Add(ui, () => (_SM.CurrentState != "Inactive" && populated), false);
		activation.Add(onboardingPanel, () => (_SM.CurrentState == "Onboarding" && populated), false);
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();

		if (change.To == "Onboarding")
		{
			StartCoroutine(PopulateRewards());
			this.text1.SetActive(true);
			this.text2.text = "EVO_DUPES_TUTORIAL_02".Localise();
		}
		else if (change.To == "RewardPopUp")
		{
			GameObject rewards_ui_go = Instantiate(rewardsPopUpPrefab);
			RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();

			if (rewards_ui)
			{
				rewards_ui.transform.SetParent(this.ui.transform, false);
				rewards_ui.GenerateUI(OnboardingManager.rewardCategory);
				rewards_ui.SetupDismissButtons(() =>
				{
					if (nextStep != null)
					{
						SingletonConfig<OnboardingManager>.Instance.SendEvent(nextStep);
					}

					Destroy(rewards_ui_go);
					this._SM.SendEvent("Deactivate");
				});
			}

			// Onboarding-category rewards are cleared right after the pop-up builds its UI from
			// them, and also when the prefab has no RewardsReceivedUI.
			Singleton<ReceivedRewardsManager>.Instance.Clear(OnboardingManager.rewardCategory);
		}
	}

	public IEnumerator PopulateRewards()
	{
		Singleton<ConnectingUI>.Instance.Push();

		var rewardContainers = evoStep1Prefab.GetComponents<RewardContainer>();

		foreach (var container in rewardContainers)
		{
			if (container.IsOnDemandCard() && container.onDemandCard.IsLoaded == false)
			{
				// On-demand cards are loaded before their reward object is created, while the
				// ConnectingUI pushed above stays up.
				yield return container.onDemandCard.Load(this);
			}

			var rewardGo = container.CreateRewardGO(true, true);

			if (!rewardGo) continue;

			rewardGo.transform.SetParent(rewardsPreview.transform, false);
			rewardGo.transform.localPosition = Vector3.zero;
		}

		rewardsPreview.GetComponent<RewardCollection>().Layout(false);

		populated = true;

		Singleton<ConnectingUI>.Instance.Pop();

		// Re-evaluated here because populated has just changed and no state change may follow to
		// trigger it.
		activation.Update();
	}

	public void ShowRewards(string next_step = null)
	{
		nextStep = next_step;
		_SM.SendEvent("ShowRewardPopUp");
	}

	public bool PlayerCurrentlyOnOnboarding()
	{
		foreach (var step in evoSteps)
		{
			// Returns true at the first incomplete step; an empty list yields false.
			if (!Session.Instance.Player.HasCompletedOnboardingStep(step)) { return true; }
		}

		return false;
	}
}
