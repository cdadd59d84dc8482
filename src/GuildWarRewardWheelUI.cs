/*
 * Shows the guild war reward wheel for one rewards tier and runs the player's spins on it. Awake
 * links visibility rules to the state machine and to ShouldShowRankInfo, and sets up the
 * leaderboard and guild-ranks buttons. Populate must run after RewardsTier is set: it fills the
 * wheel and the description rows, and loads the spin count. SpinWheel starts the wheel, updates
 * the spin count locally and sends a server command. Its response stops the wheel on the prize,
 * gives the reward and sends ShowRewardPopUp, whose state change builds the popup. Update sets the
 * spin button and the close dimmer every frame.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static Card;

public class GuildWarRewardWheelUI : MonoBehaviour
{
	public GameObject ui;
	public SpinningWheel wheel;
	public GameObject arrow;
	public GameObject infoContainer;
	
	public TextMeshProUGUI title;
	public TextMeshProUGUI numSpinsText;
	public TextMeshProUGUI rankText;

	public Button spinButton;
	public Button leaderboardButton;
	public Button guildRanksButton;

	public RewardsReceivedUI rewardPopUp = null;
	public GameObject rewardPopUpEffects = null;

	public GameObject leaderboardPrefab;
	public GameObject guildStandingPrefab;

	public Transform rewardDescriptions;
	public GameObject rewardDescriptionPrefab;

	/// <summary>
	/// Populate skips all work while this is unset. The spin response looks up the server's prize
	/// in this tier's rewards.
	/// </summary>
	public GuildWarEventRewardsTier RewardsTier { get; set; }

	StateMachine _SM = null;
	public StateMachine SM { get { return _SM; } }

	/// <summary>
	/// Local copy of the controller's spin count, reread in Populate and SpinWheel. While it is 0,
	/// Update keeps the spin button disabled and the click handler starts no spin.
	/// </summary>
	int remainingSpins = 0;

	/// <summary>
	/// Holds each object's visibility rule. This class reevaluates the rules only in
	/// OnStateMachineStateChange.
	/// </summary>
	ActivationController activation = new ActivationController();
	public string rewardCategory = "guild_war_reward";

	void Awake()
	{
		_SM = GetComponent<StateMachine>();

		// The popup shows only in the RewardPopUp state. The rank, spin and ranking controls show
		// only between wars.
		activation.Add(rewardPopUp.gameObject, () => { return _SM.CurrentState == "RewardPopUp"; });
		activation.Add(arrow, () => { return ShouldShowRankInfo(); });
		activation.Add(spinButton.gameObject, () => { return ShouldShowRankInfo(); });
		activation.Add(infoContainer.gameObject, () => { return ShouldShowRankInfo(); });
		activation.Add(leaderboardButton.gameObject, () => { return ShouldShowRankInfo(); });
		activation.Add(guildRanksButton.gameObject, () => { return ShouldShowRankInfo(); });

		// Clearing first means a click runs only this handler, even if listeners were already
		// attached.
		leaderboardButton.onClick.RemoveAllListeners();
		leaderboardButton.onClick.AddListener(delegate
		{
			GameObject ui = SingletonConfig<GuildWarController>.Instance.InstantiateUI(leaderboardPrefab);
			if (ui)
			{
				GuildWarLeaderboard uiComponent = ui.GetComponent<GuildWarLeaderboard>();
				uiComponent.TopPrizeButtonActive = false; // Button shouldn't be usable as other players won't get rewards.
				uiComponent.ZoomToMyGuild();
			}
		});

		guildRanksButton.onClick.RemoveAllListeners();
		guildRanksButton.onClick.AddListener(delegate
		{
			GameObject ui = SingletonConfig<GuildWarController>.Instance.InstantiateUI(guildStandingPrefab);
			if (ui)
			{
				GuildWarGuildStanding uiComponent = ui.GetComponent<GuildWarGuildStanding>();
				uiComponent.Populate();
			}
		});
	}

	/// <summary>
	/// True only when no war is running and an earlier war exists, so results can be shown. During
	/// an active war this is false, so SpinWheel logs an error and returns.
	/// </summary>
	bool ShouldShowRankInfo()
	{
		return !SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent() && SingletonConfig<GuildWarController>.Instance.ThereIsAPreviousGuildWarEvent();
	}

	void OnDestroy()
	{
		// The controller may already be null here, so it is checked before its reference to this
		// panel is cleared.
		if (SingletonConfig<GuildWarController>.Instance != null)
		{
			SingletonConfig<GuildWarController>.Instance.RewardWheelUIInstance = null;
		}
	}

	void Start()
	{
		// The ui object's button acts as a dimmer that destroys the whole panel. EnableDimmer
		// rewires it on every frame after this.
		Button uiButton = ui.GetComponent<Button>();
		if (uiButton != null)
		{
			uiButton.onClick.RemoveAllListeners();
			uiButton.onClick.AddListener(delegate
			{
				Destroy(gameObject);
			});
		}

		if (spinButton != null)
		{
			spinButton.onClick.RemoveAllListeners();
			spinButton.onClick.AddListener(delegate
			{
				// Checked again here because a spin can be clicked before the next Update disables
				// the button.
				if (remainingSpins > 0)
				{
					SpinWheel();
				}
			});
		}
	}

	void Update()
	{
		// While the wheel turns, the dimmer has no listener, so the panel can't be closed
		// mid-spin.
		if (wheel.IsSpinning())
		{
			EnableSpinButton(false);
			EnableDimmer(false);
		}
		else
		{
			if (remainingSpins == 0)
			{
				EnableSpinButton(false);
				EnableDimmer(true);
			}
			else
			{
				EnableSpinButton(true);
				EnableDimmer(true);
			}
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Runs on every state change, so the popup appears on entering RewardPopUp and hides on
		// leaving it.
		activation.Update();

		if (change.To == "RewardPopUp")
		{
            rewardPopUpEffects.SetActive(false);
            // The popup is built from the rewards stored under rewardCategory. That category is
            // then cleared, so the next popup lists only newer rewards.
            rewardPopUp.GenerateUI(rewardCategory);
			rewardPopUp.GetComponent<RewardsReceivedUI>().SetupDismissButtons(delegate {
				// Dismissing returns the state machine to its previous state, then opens card
				// fusion if the player holds duplicates.
				_SM.SendEvent("Back");

				if (Singleton<CardFusionUI>.Instance != null && Singleton<Session>.Instance.Player.Duplicates.Count > 0)
					Singleton<CardFusionUI>.Instance.OpenFusionUI(Singleton<Session>.Instance.Player.Duplicates);
			});
			
			Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);
		}
    }

	public void Populate()
	{
		if(RewardsTier)
		{
			title.text = RewardsTier.GetTierTitle();
            wheel.Rewards = RewardsTier.rewards;
			StartCoroutine(wheel.Populate());

			// Description rows are numbered from 1 in reward-list order, so the third reward gets
			// 3.
			int counter = 1;
			foreach (RewardContainer reward in RewardsTier.rewards)
			{
				GameObject tempObject = Instantiate(rewardDescriptionPrefab);
				tempObject.transform.SetParent(rewardDescriptions, false);
				GuildWarRewardDescription currWheelRewardDesc = tempObject.GetComponent<GuildWarRewardDescription>();
				currWheelRewardDesc.Populate(counter, reward);

				counter++;
			}
			
			//Spin stuff
			if(ShouldShowRankInfo())
			{
				GuildWarController.GuildRankingEntry playerRank = SingletonConfig<GuildWarController>.Instance.GetRankInfo();
				remainingSpins = SingletonConfig<GuildWarController>.Instance.GetRemainingSpins();
				// Shows spins left out of the total. Without a rank entry the total falls back to
				// the remaining count, so 2 left shows as 2 of 2.
				numSpinsText.text = string.Format("GW_NUMBER_OF_SPINS".Localise(), remainingSpins, playerRank != null ? playerRank.totalSpins : remainingSpins);

				// Rank is zero-based, so rank 0 shows as 1. Without an entry the position is -1.
				int playerPos = playerRank != null ? playerRank.rank + 1 : -1;
				rankText.text = string.Format("GW_PLAYER_RANK_IN_GUILD".Localise(), playerPos, SingletonConfig<GuildWarController>.Instance.GuildMembersRanks.Count);

				//If spin pool is empty, lock func.				
				if (remainingSpins == 0)
				{
					//Lock spin button.
					EnableSpinButton(false);
					return;
				}
			}
		}	
	}

	public void SpinWheel()
    {
		if(!ShouldShowRankInfo())
		{
			Debug.LogError("GuildWarRewardWheelUI - Spin Wheel: Can't spin wheel");
			return;
		}

		// Spinning and the local spin count update start before the server replies, so the wheel
		// moves at once. A failed or unmatched response stops the wheel with no reward, the spin
		// already counted.
		wheel.StartSpinning();

		// Called before the count is reread below, so the number shown comes from the controller
		// after it has recorded this spin.
		SingletonConfig<GuildWarController>.Instance.OnSpinPerformed();

		GuildWarController.GuildRankingEntry playerRank = SingletonConfig<GuildWarController>.Instance.GetRankInfo();
		remainingSpins = SingletonConfig<GuildWarController>.Instance.GetRemainingSpins();
		numSpinsText.text = string.Format("GW_NUMBER_OF_SPINS".Localise(), remainingSpins, playerRank != null ? playerRank.totalSpins : remainingSpins);
		if (remainingSpins == 0)
		{
			//Lock spin button.
			EnableSpinButton(false);
		}

		CommandManager.Command rareSummonCmd = new CommandManager.Command();
		rareSummonCmd.cmd = "guild_war_event_spin_wheel";

		CommandManager.Packet p = new CommandManager.Packet();
		p.commands.Add(rareSummonCmd);

		// The response is read as an array whose first element's "resp" object carries success,
		// added_cards and reward_container_id. Every branch returns true.
		p.validate = delegate (object response)
		{
			Debug.Log("Server  response: " + response);

			// Handle response
			Newtonsoft.Json.Linq.JArray array = response as Newtonsoft.Json.Linq.JArray;
			Newtonsoft.Json.Linq.JObject valid = array[0]["resp"] as Newtonsoft.Json.Linq.JObject;

			bool success = (bool)valid["success"];
			if (success)
			{
				Newtonsoft.Json.Linq.JArray addedCards = valid["added_cards"] as Newtonsoft.Json.Linq.JArray;
				List<Card.CardPersistence> added_cards_persistences = new List<Card.CardPersistence>();

				foreach (var card in addedCards)
				{
					// Each card is serialized back to JSON and deserialized to turn the JSON token
					// into a CardPersistence.
					added_cards_persistences.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<CardPersistence>(Newtonsoft.Json.JsonConvert.SerializeObject(card)));
				}

				string reward_container_id = (string)valid["reward_container_id"];

				// The server names the prize by container id. An id not in this tier's rewards
				// stops the wheel with no reward.
				int targetItemIndex = RewardsTier != null ?	RewardsTier.rewards.FindIndex(x => x.Id == reward_container_id) : -1;
				RewardContainer foundReward = targetItemIndex != -1 ? RewardsTier.rewards[targetItemIndex] : null;
				if (foundReward)
				{
					// The on-demand card loads alongside the wheel's stop animation.
					if (foundReward.IsOnDemandCard() && !foundReward.onDemandCard.IsLoaded)
					{
						//Load ondemand card.
						StartCoroutine(foundReward.onDemandCard.Load(this));
					}

					//Send to wheel to stop and rewards will be handle there to avoid overlapping ui
					StartCoroutine(wheel.StopSpinning(
						foundReward.Id, delegate
						{
							// The reward is given only after the wheel stops, using the cards the
							// server added. ShowRewardPopUp then leads to the popup being built in
							// OnStateMachineStateChange.
							foundReward.GiveReward(rewardCategory, false, added_cards_persistences);

							Analytics.OnGuildWarSpinRewards();

							//Show popup
							_SM.SendEvent("ShowRewardPopUp");
							if (foundReward.IsCard() && foundReward.card != null && foundReward.card.IsLegendary())
							{
								Onboarding.OnboardingManager.Instance.SendEvent("FirstLegendaryReceived");
							}
						}));

				}
				else
				{
					// The wheel gets the unmatched id and a null callback, so nothing is given.
					StartCoroutine(wheel.StopSpinning(reward_container_id, null));
				}
			}
			else
			{
				Debug.LogError("Couldn't spin the wheel!!");
				// A null id and a null callback stop the wheel with no prize.
				StartCoroutine(wheel.StopSpinning(null, null));
			}

			return true;
		};

		// Send
		CommandManager.Instance.SendImmediate(p);
	}

	void EnableSpinButton(bool enable)
	{
		// Disabled shows fully desaturated (1) and enabled shows normal (0). Only the Button
		// component is toggled, so the button stays visible.
		UIDesaturate uiDesaturate = spinButton.GetComponent<UIDesaturate>();
		float desaturateAmount = 1.0f;
		if(enable)
		{
			desaturateAmount = 0.0f;
		}
		uiDesaturate.SetDesaturation(desaturateAmount);
		spinButton.enabled = enable;
	}

	/// <summary>
	/// With enable false, no listener is left, so clicking the dimmer does nothing.
	/// </summary>
	void EnableDimmer(bool enable)
	{
		Button uiButton = ui.GetComponent<Button>();
		if (uiButton != null)
		{
			uiButton.onClick.RemoveAllListeners();
			if (enable)
			{
				uiButton.onClick.AddListener(delegate
				{
					Destroy(gameObject);
				});
			}
		}
	}
}
