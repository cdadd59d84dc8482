/*
 * Drives the Gauntlet team-selection panel from the state held by the Gauntlet config singleton.
 * Refresh reads the current attempt, shows either the start or continue button, opens the team
 * order window if it is closed, and fills floor progress, enemy power, rewards, element visuals
 * and the cached lore text. Update then recomputes the hero power score from the selected team and
 * reformats the lore countdown every frame. UpdateCountdown reads the lore string that Refresh
 * caches, so Refresh has to run before the first Update. The start, continue and bank buttons
 * forward to the GauntletUI singleton.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GauntletTeamSelectUI : MonoBehaviour {

	const string LORE_TEXT_LOC_KEY = "GAUNTLET_LORE";

	[SerializeField] GauntletColouredSpriteElementChanger titleBannerElementChanger;
	[SerializeField] GauntletRecolouredElementChanger backgroundElementChanger;

	[SerializeField] Button startFloorButton;
	[SerializeField] Button continueFloorButton;
	[SerializeField] Button collectRewardsButton;
	[SerializeField] Button infoButton;

	[SerializeField] GauntletTeamSelectRewardsUI rewardsUI;
	[SerializeField] GauntletFloorRoomsDisplay floorProgressUI;
	[SerializeField] RectTransform teamOrderLayout;

    [SerializeField] TMPro.TextMeshProUGUI heroPowerValueText;
    [SerializeField] TMPro.TextMeshProUGUI enemyPowerValueText;
    [SerializeField] TMPro.TextMeshProUGUI autoBattleOnOffText;
	[SerializeField] TMPro.TextMeshProUGUI loreText;
    [SerializeField] TMPro.TextMeshProUGUI infoLoreText;
    
	[SerializeField] Image autoBattleOnOffImage;
	[SerializeField] Sprite autoBattleOnSprite;
	[SerializeField] Sprite autoBattleOffSprite;


	/// <summary>
	/// Room of the current attempt, cast to DungeonInfinite; while it is null, UpdatePowerScores
	/// does nothing.
	/// </summary>
	DungeonInfinite currentRoom;

	void Awake() {
		// Start and continue call the same GauntletUI.Battle, and Refresh shows only one of them
		// at a time.
		startFloorButton.onClick.AddListener(Singleton<GauntletUI>.Instance.Battle);
		continueFloorButton.onClick.AddListener(Singleton<GauntletUI>.Instance.Battle);
		collectRewardsButton.onClick.AddListener(Singleton<GauntletUI>.Instance.OnBankPressed);
		infoButton.onClick.AddListener(OnInfoPressed);
	}

	public void Refresh() {
		currentRoom = (DungeonInfinite)SingletonConfig<Gauntlet>.Instance.CurrentAttemptRoom;

		bool attemptInProgress = SingletonConfig<Gauntlet>.Instance.IsAttemptInProgress;

		startFloorButton.gameObject.SetActive	(!attemptInProgress);
		continueFloorButton.gameObject.SetActive (attemptInProgress);

		// Banking needs a running attempt whose room index is past zero; with roomIdx 0 the button
		// stays hidden.
		bool shouldShowBankButton = attemptInProgress && SingletonConfig<Gauntlet>.Instance.CurrentAttempt.roomIdx > 0;
		collectRewardsButton.gameObject.SetActive(shouldShowBankButton);

		// The window is opened only when closed, so repeated Refresh calls do not reopen it; the
		// visible start or continue button is passed along with the layout.
		if (!Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
		{
			Singleton<FrontEnd>.Instance.teamOrderWindow.Show(
				DungeonFlow.EGameMode.Gauntlet, 
				SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.partySize,
				Singleton<Session>.Instance.Player.Archetypes,
				(attemptInProgress) ? continueFloorButton : startFloorButton,
				teamOrderLayout,
				true);
		}
		
		// Passes the room count, the current room index minus one and the current index; with
		// index 3 this sends 2 and 3.
		floorProgressUI.DisplayGauntletFloor(
			SingletonConfig<Gauntlet>.Instance.CurrentAttemptFloor.rooms.Count, 
			SingletonConfig<Gauntlet>.Instance.CurrentAttemptRoomIndex-1,
			SingletonConfig<Gauntlet>.Instance.CurrentAttemptRoomIndex
			);
		
		enemyPowerValueText.text = currentRoom.enemyPowerScore.ToString();

		// Without an attempt, the elements come from the current event; otherwise from the event
		// the attempt was started in, which can differ.
		Card.ECardElement[] elements = SingletonConfig<Gauntlet>.Instance.CurrentAttempt == null? SingletonConfig<Gauntlet>.Instance.CurrentEvent.GauntletElements : SingletonConfig<Gauntlet>.Instance.CurrentAttempt.AttemptEvent.GauntletElements;
		// The static flag is on only for the ShowRewards call and is reset right after, so other
		// reward displays see it as false.
		GauntletUI.DO_SHOW_AMBIGUOUS_REWARDS = SingletonConfig<Gauntlet>.Instance.IsMultiElementGauntletAttempt;
		// Floor rewards are indexed by the attempt's floorIdx, or 0 when there is no attempt.
		rewardsUI.ShowRewards(SingletonConfig<Gauntlet>.Instance.GauntletFloorRewards[SingletonConfig<Gauntlet>.Instance.CurrentAttempt == null? 0 : SingletonConfig<Gauntlet>.Instance.CurrentAttempt.floorIdx], elements);
		GauntletUI.DO_SHOW_AMBIGUOUS_REWARDS = false;

		titleBannerElementChanger.ShowElements(elements);
		backgroundElementChanger.ShowElements(elements, true);
		
		localLoreTextRaw = StringExtension.Localise(LORE_TEXT_LOC_KEY);
		// The placeholder gains a "c" format specifier; UpdateCountdown tests for "{0" so that it
		// matches this rewritten form.
		if(localLoreTextRaw.IndexOf("{0}") != -1) {
			localLoreTextRaw = localLoreTextRaw.Replace("{0}", "{0:c}");
		}
		UpdateCountdown();
	}

	void Update() {
		UpdatePowerScores();
		UpdateCountdown();
	}

	/// <summary>
	/// Sums power only for team slots that are filled and whose Gauntlet health is above zero; with
	/// two members at zero health, just the others count.
	/// </summary>
	void UpdatePowerScores() {

		if(currentRoom == null) return;
			
		List<Archetype> selectedTeam = new List<Archetype>();
		int powerScore = 0;

        foreach (var member in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
        {
			if (member != null && SingletonConfig<Gauntlet>.Instance.GetHealth(member.Archetype) > 0)
			{
				selectedTeam.Add(member.Archetype);
			}
		}

		powerScore = SingletonConfig<Arena>.Instance.GetPowerScore(selectedTeam, true);
		heroPowerValueText.text = powerScore.ToString();
	}

	string localLoreTextRaw;
	void UpdateCountdown() {
		// Strings without a placeholder are shown as they are, because string.Format is used only
		// when "{0" is present.
		if(localLoreTextRaw.IndexOf("{0") != -1) {
			loreText.text = string.Format(localLoreTextRaw, SingletonConfig<Gauntlet>.Instance.CooldownTimeString());
		}else {
			loreText.text = localLoreTextRaw;
		}
		// The info popup mirrors the lore text, so both show the same countdown.
		infoLoreText.text = loreText.text;
	}

	public void OnTapAutoBattle() {
		// Toggles the shared wantsToAutoBattle flag on GauntletUI and shows the matching label and
		// sprite.
		if(Singleton<GauntletUI>.Instance.CanAutoBattle()) {
			Singleton<GauntletUI>.Instance.wantsToAutoBattle = !Singleton<GauntletUI>.Instance.wantsToAutoBattle;
			autoBattleOnOffText.text = Singleton<GauntletUI>.Instance.wantsToAutoBattle ? "CAMPAIGN_AUTO_PLAY_ON".Localise() : "CAMPAIGN_AUTO_PLAY_OFF".Localise();
            autoBattleOnOffImage.sprite = Singleton<GauntletUI>.Instance.wantsToAutoBattle ? autoBattleOnSprite : autoBattleOffSprite;
		}else {
			string messageText = "DC_AUTO_BATTLE_LOCKED".Localise();
			// An incomplete team replaces the generic locked message, since that is the more
			// specific cause.
			if(!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam()) {
				messageText = "DC_TEAM_INCOMPLETE".Localise();
			}
			Singleton<MessageBoxManager>.Instance.Enqueue(messageText, true, new List<MessageBox.ButtonData>{new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)}, null, null, null);
		}
	}

	public void OnInfoPressed(){
		GauntletUI.SM.SendEvent("Info");
	}
}
