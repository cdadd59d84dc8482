/*
 * Runs the quest screen off its state machine. Start registers activation rules that show the
 * root, details and rewards panels by state, and Update re-applies them each frame after opening
 * the screen when WantsToOpen is set and CanShow allows it. Entering QuestList rebuilds the rows,
 * QuestDetails rebuilds the objective rows for selectedQuest, and ShowRewards renders and clears
 * the "quest" rewards. A row tap stores selectedQuest before sending QuestDetails, so ShowDetails
 * reads the quest chosen before the transition.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The quest screen (states Inactive, QuestList, QuestDetails, ShowRewards): quest list, details
/// and rewards.
/// </summary>
public class QuestUI : Singleton<QuestUI>
{
	public GameObject ui;
	public GameObject questList;
	public GameObject questButtonPrefab;
	public GameObject achievementButtonPrefab;
	public GameObject questDetails;
	public TextMeshProUGUI questTitle;
	public TextMeshProUGUI loreText;
	public Transform objectiveList;
	public GameObject objectiveButtonPrefab;
	public QuestRewardsReceivedUI rewardsReceived;
	public Button backButton;

	StateMachine _SM;
	ActivationController activation = new ActivationController();
	Quest selectedQuest;

	public StateMachine SM
	{
		get { return _SM; }
	}

	/// <summary>
	/// Set when a regular quest completes in the front end; the screen opens as soon as it can be
	/// shown.
	/// </summary>
	public bool WantsToOpen { get; set; }

	protected override bool Persistent { get { return false; } }

	protected override void Awake()
	{
		base.Awake();
		_SM = GetComponent<StateMachine>();
	}

	void Start()
	{
		// The root panel also hides while CanShow is false, even if the state machine is not
		// Inactive.
		activation.Add(ui, () => _SM.CurrentState != "Inactive" && CanShow(), false);
		activation.Add(questDetails, () => _SM.CurrentState == "QuestDetails", false);
		activation.Add(rewardsReceived.gameObject, () => _SM.CurrentState == "ShowRewards", false);
		// Clearing first leaves exactly one Back listener on the button.
		backButton.onClick.RemoveAllListeners();
		backButton.onClick.AddListener(() => _SM.SendEvent("Back"));
	}

	void Update()
	{
		// WantsToOpen is cleared only when the screen actually activates, so a request made while
		// another screen blocks waits across frames.
		if (WantsToOpen && _SM.CurrentState == "Inactive" && CanShow())
		{
			WantsToOpen = false;
			_SM.SendEvent("Activate");
		}
		activation.Update();
	}

	public bool CanShow()
	{
		// Each check refuses while another screen is up: card opening, dungeon selection, hero
		// management, evolution, an open shop or daily quests; ShopUI and DailyQuestsUI may be
		// absent and then don't block.
		return Singleton<FrontEnd>.Instance != null && !CardOpeningUI.IsActive()
			&& Singleton<FrontEnd>.Instance.dungeons.CurrentState == "Inactive"
			&& Singleton<HeroManagementUI>.Instance.SM.CurrentState == "Inactive"
			&& Singleton<EvolutionUI>.Instance.SM.CurrentState == "Inactive"
			&& (Singleton<ShopUI>.Instance == null || SingletonConfig<Shop>.Instance.SM.CurrentState != "ShopOpen")
			&& (Singleton<DailyQuestsUI>.Instance == null || !Singleton<DailyQuestsUI>.Instance.IsActive());
	}

	/// <summary>
	/// A completed quest marked forceCollection keeps the screen open until it is collected.
	/// </summary>
	public bool ShouldForceCollection()
	{
		return SingletonConfig<QuestManager>.Instance.ActiveQuests.Exists(x => x.ForceCollection && x.Complete && !x.IsDailyQuest());
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Panels are shown or hidden for the new state before their content is built.
		activation.Update();
		if (change.To == "QuestList")
		{
			RefreshQuests();
		}
		else if (change.To == "QuestDetails")
		{
			ShowDetails();
		}
		else if (change.To == "ShowRewards")
		{
			rewardsReceived.GenerateUI("quest");
			// The rewards are drawn from the "quest" bucket and then cleared, so they are not
			// shown again next time.
			Singleton<ReceivedRewardsManager>.Instance.Clear("quest");
		}
	}

	void RefreshQuests()
	{
		foreach (Transform t in questList.transform)
		{
			Destroy(t.gameObject);
		}
		// Daily quests and quests already recorded as completed are left out.
		List<Quest> quests = SingletonConfig<QuestManager>.Instance.ActiveQuests.FindAll(x => !x.IsDailyQuest() && !SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(x.Id));
		// Collectable quests first, then by configured order.
		quests.Sort((x, y) => x.Complete != y.Complete ? (x.Complete ? -1 : 1) : x.order.CompareTo(y.order));
		foreach (Quest quest in quests)
		{
			Quest q = quest;
			// Achievement rows only offer a collect button, shown once complete; they never open
			// the details view.
			if (quest.IsAchievement())
			{
				AchievementButton achievement = Instantiate(achievementButtonPrefab).GetComponent<AchievementButton>();
				achievement.Quest = quest;
				achievement.collectButton.gameObject.SetActive(quest.Complete);
				achievement.collectButton.onClick.AddListener(() => CollectRewards(q));
				achievement.transform.SetParent(questList.transform, false);
				continue;
			}
			GameObject row = Instantiate(questButtonPrefab);
			QuestButton button = row.GetComponent<QuestButton>();
			button.Quest = quest;
			button.button.onClick.AddListener(() => CollectRewards(q));
			Button outline = row.GetComponent<Button>();
			// Only rows whose root has a Button can open details.
			if (outline)
			{
				outline.onClick.AddListener(() =>
				{
					selectedQuest = q;
					_SM.SendEvent("QuestDetails");
				});
			}
			row.transform.SetParent(questList.transform, false);
		}
	}

	void ShowDetails()
	{
		// Old rows are removed even with no quest selected, leaving the list empty.
		foreach (Transform t in objectiveList)
		{
			Destroy(t.gameObject);
		}
		if (selectedQuest == null)
		{
			return;
		}
		selectedQuest.MarkAsSeen();
		questTitle.text = selectedQuest.LocalisedQuestName;
		loreText.text = selectedQuest.description.Localise() + selectedQuest.GetPartyRequirementDesc();
		foreach (ObjectiveBase objective in selectedQuest.GetComponents<ObjectiveBase>())
		{
			ObjectiveButton button = Instantiate(objectiveButtonPrefab).GetComponent<ObjectiveButton>();
			button.Objective = objective;
			button.goButton.GetComponent<Button>().onClick.AddListener(() => objective.Go());
			button.transform.SetParent(objectiveList, false);
		}
	}

	void CollectRewards(Quest quest)
	{
		Player player = Singleton<Session>.Instance.Player;
		// Fame as a fractional level, taken before collecting: FameLevel 3 with Fame 50 of
		// FameToNextLevel 200 gives 3 + 1 + 0.25 = 4.25.
		rewardsReceived.previousFame = player.FameLevel + 1 + (float)player.Fame / player.FameToNextLevel;
		quest.CollectRewards(() =>
		{
			// Read in the callback so it reflects fame after the rewards were applied; the rewards
			// view gets both values.
			rewardsReceived.newFame = player.FameLevel + 1 + (float)player.Fame / player.FameToNextLevel;
			_SM.SendEvent("ShowRewards");
		});
	}
}
