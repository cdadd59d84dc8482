/*
 * Runs the Gauntlet screens as a singleton wrapped around a StateMachine component. Start
 * registers each panel with the ActivationController together with a predicate over the current
 * state name; those predicates are checked every frame and again on each state change.
 * OnStateMachineStateChange reacts to a transition by refreshing the floor or team panels, showing
 * victory or defeat results, resetting the attempt, clearing received rewards and zooming the
 * world map. Button handlers send named events into the state machine and are ignored while a
 * screen transition runs. A static helper builds reward GameObjects for random reward sets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Onboarding;

public class GauntletUI : Singleton<GauntletUI>
{
	public static StateMachine SM
	{
		// Returns null while no instance exists, so static callers can check before sending
		// events.
		get { return Instance == null ? null : Instance.stateMachine; }
	}

	protected override bool Persistent
	{
		get { return false; }
	}

	/// <summary>
	/// These strings must match the state names in the StateMachine; ChooseLevel and DiffEventRun
	/// are also sent as event names.
	/// </summary>
	private const string STATE_CHOOSE_LEVEL = "ChooseLevel";
	private const string STATE_SETUP_PARTY = "SetupParty";
	private const string STATE_NOT_ENOUGH_KEYS = "NotEnoughKeys";
	private const string STATE_INFO_POPUP = "InfoPopup";
	private const string STATE_BANK_POPUP = "BankPopup";
	private const string STATE_INACTIVE = "Inactive";
	private const string STATE_VICTORY = "Victory";
	private const string STATE_DEFEAT = "Defeat";
	private const string STATE_DIFF_EVENT = "DiffEventRun";

	public GameObject ui;
	public GameObject infoUI;
	public GameObject bankUI;

	public BuyMoreKeysUI notEnoughKeysUI;
	public TMPro.TextMeshProUGUI notEnoughKeysText;
	public TMPro.TextMeshProUGUI keyPrice;
	public Button buyKeyButton;
	public Button confirmBankButton;
	
	[SerializeField] GauntletColouredSpriteElementChanger titleBannerElementChanger;

	[SerializeField] GauntletFloorSelectUI floorSelectUI;
	[SerializeField] GauntletTeamSelectUI teamSelectUI;

	[SerializeField] GameObject diffEventRunPanel;

	public Button[] backButtons;
	public Image elementPrefab;
	public RectTransform TeamOrderLayout;

	public GameObject roomCompletionUI;


	/// <summary>
	/// Cache of colour cycles looked up by array reference; Update advances every cycle in it each
	/// frame.
	/// </summary>
	private List<GauntletEventUIColourCycle> eventColourCycles = new List<GauntletEventUIColourCycle>();

	int currentRoomIdx = 0;

	private StateMachine stateMachine;

	private ActivationController activation = new ActivationController();

	public bool wantsToAutoBattle = false;

	public bool IsOpen() {
		// A null or empty state counts as closed, the same as Inactive.
		return !string.IsNullOrEmpty(stateMachine.CurrentState) && stateMachine.CurrentState != STATE_INACTIVE;
	}

	protected override void Awake()
	{
		base.Awake();
		stateMachine = GetComponent<StateMachine>();
	}

	void Start()
	{
		// Besides deciding visibility, this predicate turns the tower camera on or off on each
		// evaluation, whenever a VillainTowerManager exists.
		activation.Add(ui,
		               () =>
		               {
							bool shouldDisplay = ShouldDisplay();
							if(VillainTowerManager.Instance != null) {
								VillainTowerManager.Instance.SetTowerCameraEnabled(shouldDisplay);
							}	
							return shouldDisplay;
		               },
		               false);

		activation.Add(notEnoughKeysUI.gameObject,
					   () => stateMachine.CurrentState == STATE_NOT_ENOUGH_KEYS,
					   false);
		
		activation.Add(infoUI,
		               () => stateMachine.CurrentState == STATE_INFO_POPUP,
		               false);
		
		activation.Add(bankUI,
		               () => SM.CurrentState == STATE_BANK_POPUP,
		               false);

		activation.Add(diffEventRunPanel.gameObject,
		               () => stateMachine.CurrentState == STATE_DIFF_EVENT,
		               false);

		activation.Add(floorSelectUI.gameObject,
					() => stateMachine.CurrentState == STATE_CHOOSE_LEVEL || stateMachine.CurrentState == STATE_DIFF_EVENT,
					false);

		// The team panel stays visible beneath its keys, bank and info popups, so those popups
		// appear over it.
		activation.Add(teamSelectUI.gameObject,
		               () => stateMachine.CurrentState == STATE_SETUP_PARTY || stateMachine.CurrentState == STATE_NOT_ENOUGH_KEYS || stateMachine.CurrentState == STATE_BANK_POPUP || stateMachine.CurrentState == STATE_INFO_POPUP,
		               false);
		
		// Follows the two panels' activeInHierarchy instead of state names, so the banner shows
		// whenever either panel is live.
		activation.Add(titleBannerElementChanger.gameObject,
		               () => floorSelectUI.gameObject.activeInHierarchy || teamSelectUI.gameObject.activeInHierarchy,
		               false);

		for (int i = 0; i < backButtons.Length; i++)
		{
			backButtons[i].onClick.AddListener(OnBackPressed);
		}
		
		buyKeyButton.onClick.AddListener(SingletonConfig<Gauntlet>.Instance.BuyExtraAttempt);
		confirmBankButton.onClick.AddListener(OnBankConfirmed);

		wantsToAutoBattle = false;
	}


	bool ShouldDisplay()
	{
		return stateMachine.CurrentState != STATE_INACTIVE && !CardOpeningUI.IsActive();
	}

	void Update()
	{
		for (int i = 0; i < eventColourCycles.Count; i++)
		{
			eventColourCycles[i].Update(Time.deltaTime);
		}

		activation.Update();
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Visibility is updated first, so the panels match the new state before the handlers below
		// refresh them.
		activation.Update();
		
		if (Gauntlet.DO_DEBUG)
			Debug.Log(Gauntlet.LOG_PREFIX+"State machine changed. From ["+ change.From + "]. To ["+ change.To + "]. Event [" + change.EventTrigger + "]");

		if (SingletonConfig<Gauntlet>.Instance.CurrentAttempt != null)
		{
			if(Gauntlet.DO_DEBUG) 
				Debug.Log(Gauntlet.LOG_PREFIX+"CurrentAttempt floor ["+ Gauntlet.Instance.CurrFloorIdx + "]. Room [" + Gauntlet.Instance.CurrentAttemptRoomIndex + "]. AttemptEvent exists? [" + (Gauntlet.Instance.CurrentAttempt.AttemptEvent != null) + "]");
		}
		else
		{
			if (Gauntlet.DO_DEBUG)
				Debug.Log(Gauntlet.LOG_PREFIX + "Gauntlet CurrentAttempt was null.");
		}

		// Pending gauntlet rewards on close are shown and the attempt is reset.
		if (change.To == STATE_INACTIVE && Singleton<ReceivedRewardsManager>.Instance.HasRewards("gauntlet"))
		{
			Gauntlet.Instance.ShowRewardsPopUp();
			Gauntlet.Instance.ResetAttempt();
		}
		
		if (change.To != STATE_INACTIVE && WorldMap.Instance != null)
		{
			WorldMap.Instance.IsGauntletOpen = true;
		}

		if (change.To == STATE_CHOOSE_LEVEL)
		{
			if (change.From == STATE_INACTIVE)
			{
				Analytics.OnNavAction("gauntlet", "main_area", "enter");
			}

			// With an attempt in progress, floor choice is skipped: coming from SetupParty it
			// steps Back, otherwise it re-enters ChooseLevel.
			if (Gauntlet.Instance.CurrentAttempt != null && Gauntlet.Instance.CurrentAttempt.IsInProgress)
			{
				if(change.From == STATE_SETUP_PARTY) {
					stateMachine.SendEvent("Back");

				}else {
					stateMachine.SendEvent(STATE_CHOOSE_LEVEL); //enter the state again to set the field
				}

			}else
			{
				Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
				floorSelectUI.Refresh();
			}
		
		}else if (change.To == STATE_SETUP_PARTY)
		{
			teamSelectUI.Refresh();

			// Shows the DiffEventRun panel at most once per event id, only when arriving from
			// ChooseLevel with an attempt begun under a different event than the current one.
			if (change.From == STATE_CHOOSE_LEVEL
			 && Gauntlet.Instance.CurrentAttempt != null
			 && Gauntlet.Instance.CurrentAttempt.AttemptEvent != null
			 && Gauntlet.Instance.CurrentEvent.Id != Gauntlet.Instance.CurrentAttempt.AttemptEvent.Id
			 && !Gauntlet.Instance.hasViewedDiffRunForEvent(Gauntlet.Instance.CurrentAttempt.AttemptEvent.Id))
			{

				// The event is marked as viewed before the event is sent, so a re-entry does not
				// trigger the panel again.
				Gauntlet.Instance.viewedDiffRunForEvent(Gauntlet.Instance.CurrentAttempt.AttemptEvent.Id);
				stateMachine.SendEvent(STATE_DIFF_EVENT);
				floorSelectUI.Refresh();
			}	

		}else if (change.To == STATE_INACTIVE)
		{
			Singleton<FrontEnd>.Instance.teamOrderWindow.Close();

			if (change.From == STATE_VICTORY && Gauntlet.Instance.CurrentAttempt != null)
			{
				Gauntlet.Instance.DisplayResults();
				Gauntlet.Instance.ResetAttempt();
			}
			
		}else if (change.To == STATE_VICTORY)
		{	
			EnsureTeam();

			var roomCompletionUIGo = (GameObject) Instantiate(roomCompletionUI);
			roomCompletionUIGo.SetActive(true);
			roomCompletionUIGo.transform.SetParent(ui.transform, false);

			// Dismissing destroys the completion panel and sends Back.
			roomCompletionUIGo.GetComponent<DungeonCompletionUI>().onDismiss = () =>
			{
				Destroy(roomCompletionUIGo);
				stateMachine.SendEvent("Back");
				
			};

			// floorIdx is zero-based, so it shows as one-based; with floorIdx 0 and three floors,
			// the message names floor 1 and next floor 2, while on the last floor (floorIdx 2) the
			// plain message is kept.
			string encouragementText = string.Format("You've completed the floor {0} of the Gauntlet!".Localise("GAUNTLET_FLOOR_COMPLETE"), (Gauntlet.Instance.CurrentAttempt.floorIdx+1));

			if(Gauntlet.Instance.CurrentAttempt.floorIdx+1 < Gauntlet.Instance.CurrentAttempt.AttemptEvent.floors.Count) {
				encouragementText = string.Format("You've completed floor {0} of the Gauntlet! Time to have a go at floor {1}!".Localise("GAUNTLET_FLOOR_COMPLETE_NEXT"),  (Gauntlet.Instance.CurrentAttempt.floorIdx + 1), (Gauntlet.Instance.CurrentAttempt.floorIdx + 2));
			}

			roomCompletionUIGo.GetComponent<DungeonCompletionUI>().Show(new List<string>(), new List<string>{encouragementText}, null);
			
			// Reset comes after the text is built, because the message reads CurrentAttempt.
			Gauntlet.Instance.ResetAttempt();
			Singleton<ReceivedRewardsManager>.Instance.Clear("gauntlet");
		}
		else if (change.To == STATE_DEFEAT)
		{
			EnsureTeam();
			var roomCompletionUIGo = (GameObject)Instantiate(roomCompletionUI);
			roomCompletionUIGo.SetActive(true);
			roomCompletionUIGo.transform.SetParent(ui.transform, false);

			// Dismissing destroys the panel, resets the attempt and sends Back.
			roomCompletionUIGo.GetComponent<DungeonCompletionUI>().onDismiss = () =>
			{
				Destroy(roomCompletionUIGo);
				Gauntlet.Instance.ResetAttempt();
				stateMachine.SendEvent("Back");
				
			};

			Analytics.OnGauntletRewards("catacombs");

			roomCompletionUIGo.GetComponent<DungeonCompletionUI>().Show(new List<string> { "catacombs" }, null, null);

			Gauntlet.Instance.ResetAttempt();
			Singleton<ReceivedRewardsManager>.Instance.Clear("gauntlet");
		}
		else if(change.To == STATE_NOT_ENOUGH_KEYS){
			notEnoughKeysUI.Refresh(isGauntlet: true);
		}


		// Leaving Inactive means the Gauntlet is opening: an onboarding event is sent and the map
		// zooms in to the DoomTower location.
		if (change.From == STATE_INACTIVE)
		{
			OnboardingManager.Instance.SendEvent("OpenGauntlet");
			var doomTower = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.DoomTower);
			if (doomTower)
			{
				doomTower.ZoomIn();
			}
		}

		// Zooms out on close, but not for transitions whose From state is empty.
		if (change.To == STATE_INACTIVE && change.From != string.Empty)
		{
			var doomTower = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.DoomTower);
			if (doomTower)
			{
				doomTower.ZoomOut(false);
			}
		}
	}

	/// <summary>
	/// Sets flow and team on the Gauntlet, then stores starting team levels only if none are stored
	/// yet, so existing levels stay.
	/// </summary>
	private void EnsureTeam() {
		Gauntlet.Instance.SetDungeonFlow();
		Gauntlet.Instance.SetTeam();

		if(DungeonCompletion.Instance.StartingLevels == null || DungeonCompletion.Instance.StartingLevels.Count == 0) {
			DungeonCompletion.Instance.StoreInitialTeamLevels();
		}
	}

	public void OnFloorSelected(int floorNum)
	{
		// Ignored during screen transitions or outside ChooseLevel; after ChooseFloor, re-sending
		// ChooseLevel enters the state again with the new floor.
		if (FrontEnd.Instance.screenTransition.IsTransitioning() || stateMachine.CurrentState != STATE_CHOOSE_LEVEL) return;

		SingletonConfig<Gauntlet>.Instance.ChooseFloor(floorNum);
		stateMachine.SendEvent(STATE_CHOOSE_LEVEL);

	}

	private void SetCurrentRoom(int i) {
		// Keeps the index within the floor's rooms; with 5 rooms, 7 becomes 4 and -1 becomes 0.
		currentRoomIdx = Mathf.Clamp(i, 0, Gauntlet.Instance.CurrentAttemptFloorRooms.Count - 1);
	}

	

	public GauntletEventUIColourCycle GetEventColourCycle(Card.ECardElement[] elements)
	{
		for (int i = 0; i < eventColourCycles.Count; i++)
		{
			// Compares array references, not contents; two arrays holding the same elements get
			// separate cycles.
			if (eventColourCycles[i].elements == elements)
			{
				return eventColourCycles[i];
			}
		}
		
		var cycle = new GauntletEventUIColourCycle(elements);
		eventColourCycles.Add(cycle);
		return cycle;
	}
	
	
	public void OnBackPressed()
	{
		if (FrontEnd.Instance.screenTransition.IsTransitioning())
		{
			return;
		}
		
		// At the floor list, or at party setup during a running attempt, back leaves the Gauntlet
		// through the world map; elsewhere it sends Back to the state machine.
		if (stateMachine.CurrentState == STATE_CHOOSE_LEVEL || 
		   (Gauntlet.Instance.CurrentAttempt != null && Gauntlet.Instance.CurrentAttempt.IsInProgress && stateMachine.CurrentState == STATE_SETUP_PARTY))
		{
			WorldMap.Instance.OnGauntletTapped();
		}
		else
		{
			stateMachine.SendEvent("Back");
		}
	}

	public void OnBankPressed()
	{
		stateMachine.SendEvent("Bank");
	}

	public void OnBankConfirmed()
	{
		// Back is sent before the rewards are banked.
		stateMachine.SendEvent("Back");
		Gauntlet.Instance.BankRewards();
	}

	public void CloseGauntlet()
	{
		if (FrontEnd.Instance.screenTransition.IsTransitioning())
		{
			return;
		}
		stateMachine.SendEvent("Deactivate");
	}
	
	public void Continue()
	{
		if (FrontEnd.Instance.screenTransition.IsTransitioning())
		{
			return;
		}
		stateMachine.SendEvent("Back");
	}

	public void Battle()
	{
		if (FrontEnd.Instance.screenTransition.IsTransitioning())
		{
			return;
		}

		Gauntlet.Instance.Enter();
	}

	/// <summary>
	/// Auto battle needs both a complete team and the completed "CanAutoBattle" onboarding step.
	/// </summary>
	public bool CanAutoBattle() {
		if (!FrontEnd.Instance.teamOrderWindow.HasCompleteTeam()) return false;
		if(!OnboardingManager.Instance.HasCompleted("CanAutoBattle")) return false;
		return true;
	}

	public bool IsAutoBattle() {
		return CanAutoBattle() && wantsToAutoBattle;
	}

	/// <summary>
	/// Returns null for reward set types not handled below.
	/// </summary>
	public static GameObject GetRewardSetGO(RandomRewardSet randomRewardSet, bool large = false, bool disable_on_click = false, bool show_quantity = true, Card.ECardElement[] elements = null)
	{ 
		GameObject reward = null;
		
		switch (randomRewardSet.RewardSet)
		{
			case RandomRewardSet.RewardSetType.EvolutionMaterial:
			case RandomRewardSet.RewardSetType.HeroRune:
			case RandomRewardSet.RewardSetType.HeroCrystal:

				
				// With several gauntlet elements, a generic icon chosen by rarity is shown; with
				// exactly one, that element's material; otherwise, the reward's own element.
				if(randomRewardSet.isGauntletElement && elements != null && elements.Length > 1) {
					// Rarity is cast to int and used as the index into the icon array.
					Sprite small = SingletonConfig<Globals>.Instance.unknownCraftSmallIcons[(int)randomRewardSet.Rarity];
					reward = RewardCollection.CreateMaterialGO(small, randomRewardSet.Quantity, CraftingMaterial.MaterialType.EvolutionMaterial, string.Empty, show_quantity, large, true, randomRewardSet.Rarity);
				}else if(randomRewardSet.isGauntletElement && elements != null && elements.Length == 1){
					var aggregatedRandomRewardSetCraftingMaterial = Globals.GetCraftingMaterial(randomRewardSet.Rarity, elements[0]);
					reward = RewardCollection.CreateMaterialGO(aggregatedRandomRewardSetCraftingMaterial, large, show_quantity, randomRewardSet.Quantity);
				}else {
					var randomRewardSetCraftingMaterial = Globals.GetCraftingMaterial(randomRewardSet.Rarity, randomRewardSet.Element);
					reward = RewardCollection.CreateMaterialGO(randomRewardSetCraftingMaterial, large, show_quantity, randomRewardSet.Quantity);
				}

				// When disable_on_click is set, the preview button is disabled; raycast blocking
				// is turned off for every material reward.
				if(reward) {
					var preview = reward.GetComponent<PreviewableRewardUI>();
					if (disable_on_click && preview && preview.button)
					{
						preview.button.enabled = false;
					}

					//additionally disable the raycast sensitive
					var cGroup = reward.GetComponent<CanvasGroup>();
					if( cGroup != null )
					{
						cGroup.blocksRaycasts = false;
					}
				}

				break;
			case RandomRewardSet.RewardSetType.BoosterCard:

				// Same three element cases as for materials; the multi-element case passes no
				// feeder card, only the rarity.
				if (randomRewardSet.isGauntletElement && elements != null && elements.Length > 1)
				{	
					reward = RewardCollection.CreateFeederCardGO(null, randomRewardSet.Rarity, large, show_quantity, randomRewardSet.Quantity);
				}else if(randomRewardSet.isGauntletElement && elements != null && elements.Length == 1){
					var aggregatedRandomRewardSetFeederMaterial = Globals.GetFeederCard(randomRewardSet.Rarity, elements[0]);
					reward = RewardCollection.CreateFeederCardGO(aggregatedRandomRewardSetFeederMaterial, randomRewardSet.Rarity, large, show_quantity, randomRewardSet.Quantity);
				}else {
					var randomRewardSetFeederMaterial = Globals.GetFeederCard(randomRewardSet.Rarity, randomRewardSet.Element);
					reward = RewardCollection.CreateFeederCardGO(randomRewardSetFeederMaterial, randomRewardSet.Rarity, large, show_quantity, randomRewardSet.Quantity);
				}
				

				if(reward) {
					var preview = reward.GetComponent<PreviewableRewardUI>();
					if (disable_on_click && preview && preview.button)
					{
						preview.button.enabled = false;
					}

					//additionally disable the raycast sensitive
					var cGroup = reward.GetComponent<CanvasGroup>();
					if( cGroup != null )
					{
						cGroup.blocksRaycasts = false;
					}
				}

			
				break;
			case RandomRewardSet.RewardSetType.BattleCard:
				reward = RewardCollection.CreateCardGO(null, randomRewardSet.Rarity, large, show_quantity, randomRewardSet.Quantity);
				if (reward)
				{
					// Battle cards have their EventTrigger removed, so clicks do nothing.
					if (disable_on_click)
					{
						var oldTrigger = reward.GetComponent<UnityEngine.EventSystems.EventTrigger>();
						Destroy(oldTrigger);
					}
				}
				break;
		}

		
		return reward;
	}

	/// <summary>
	/// Set by GauntletTeamSelectUI only around its rewards call, then reset to false.
	/// </summary>
	public static bool DO_SHOW_AMBIGUOUS_REWARDS = false;
}
