/*
 * Drives the daily quests screen through its StateMachine and rebuilds the quest list on entering
 * Active. It shows the rewards popup and a celebration effect on ShowRewards, and marks quests
 * seen or asks for a rating on leaving Active. The list is built by GetSortedQuests, turned into
 * buttons by CreateDailyQuestButton, and DailyQuestSelected fills the rewards grid for the chosen
 * button. Collecting a quest runs quest.CollectRewards, whose callback records the new fame,
 * enters ShowRewards and rebuilds the list. The firstTime flag, set by NewRewardsSet and cleared
 * by SeenRewardsSet or by the first close, decides when quests get marked as seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class DailyQuestsUI : Singleton<DailyQuestsUI>
{
    public GameObject ui;
    public TMPro.TextMeshProUGUI expiryText;
    public GameObject questsList;
    public GameObject questButtonPrefab;
    public QuestRewardsReceivedUI rewardsReceived;
    public GameObject celebrateEffect;
    public Button backButton;
	public ScrollRect scrollRect;

	public GridLayoutGroup rewardsLayout;

    public StateMachine SM
    {
        get
        {
            return _SM;
        }
    }

    StateMachine _SM;
    /// <summary>
    /// Holds one entry per button currently under questsList, in display order, so selection can be
    /// toggled across all of them; it is cleared and refilled by RefreshQuests.
    /// </summary>
    List<DailyQuestButton> dailyQuestButtons = new List<DailyQuestButton>();

    ActivationController activation = new ActivationController();
    /// <summary>
    /// True until the screen has been closed once from Active, or SeenRewardsSet is called;
    /// NewRewardsSet sets it back to true.
    /// </summary>
    bool firstTime = true;

    protected override void Awake()
    {
        base.Awake();

        _SM = GetComponent<StateMachine>();
    }

    void Start()
    {
        // Each object is paired with a condition on the state; activation.Update is called every
        // frame and on every state change, so the conditions are checked again after the state
        // moves.
        activation.Add(ui, delegate { return _SM.CurrentState != "Inactive" && CanShow(); }, false);
        activation.Add(rewardsReceived.gameObject, delegate { return _SM.CurrentState == "ShowRewards"; }, false);

		// Clicking the panel itself, if it carries a Button, sends the same Back event as the back
		// button.
		Button showQuestsButton = ui.GetComponent<Button>();
		if (showQuestsButton != null)
		{
			showQuestsButton.onClick.RemoveAllListeners();
			showQuestsButton.onClick.AddListener(() => {
				_SM.SendEvent("Back");
			});
		}

        if (backButton != null)
        {
            backButton.onClick.RemoveAllListeners();
            backButton.onClick.AddListener(delegate { _SM.SendEvent("Back"); });
        }

		// Pushes the completed and total counts to the front end once at start; CollectRewards and
		// NewRewardsSet push them again when they change.
		int questsCompleted = SingletonConfig<DailyQuests>.Instance.GetNumCompletedQuests();
		int totalQuests = SingletonConfig<DailyQuests>.Instance.GetTotalNumberOfQuests();
		Singleton<FrontEnd>.Instance.UpdateCompletedDailyQuests(questsCompleted, totalQuests);

		questsList.transform.localPosition = Vector3.zero;
	}

    public bool CanShow()
    {
        // Returns true only when none of the other listed screens is open and the onboarding step
        // has been completed; a missing ShopUI, GuildUI, BountiesUI or GuildWarUI counts as
        // closed.
        return !CardOpeningUI.IsActive() && Singleton<FrontEnd>.Instance.dungeons.CurrentState == "Inactive"
			&& Singleton<HeroManagementUI>.Instance.SM.CurrentState == "Inactive"
			&& Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive"
			&& !PitUI.IsActive()
			&& !PitEventUI.IsActive()
			&& GauntletUI.SM.CurrentState == "Inactive"
			&& Singleton<EvolutionUI>.Instance.SM.CurrentState == "Inactive"
			&& !SingletonConfig<GoldConversion>.Instance.IsOpen()
			&& (Singleton<ShopUI>.Instance == null || SingletonConfig<Shop>.Instance.SM.CurrentState != "ShopOpen")
			&& SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("CanShowQuestScreen")
			&& (Singleton<GuildUI>.Instance == null || !Singleton<GuildUI>.Instance.IsActive())
			&& (Singleton<BountiesUI>.Instance == null || Singleton<BountiesUI>.Instance.StateMachine.CurrentState == "Inactive")
			&& (Singleton<GuildWarUI>.Instance == null || !Singleton<GuildWarUI>.Instance.IsActive());
    }

    public void Activate()
    {
        _SM.SendEvent("Activate");
    }

    public bool IsActive()
    {
        return _SM.CurrentState != "Inactive";
    }

    public void Deactivate()
    {
        _SM.SendEvent("Deactivate");
    }

    void Update()
    {
        activation.Update();
        // The remaining seconds are truncated to whole seconds, then passed as the single format
        // argument to a localised string chosen by whether all quests are completed.
        System.TimeSpan timeSpan = new System.TimeSpan(0, 0, (int)SingletonConfig<DailyQuests>.Instance.secondsToNextDailyQuests);
        string timer = string.Format(SingletonConfig<DailyQuests>.Instance.AllQuestsCompleted() ? "DM_MORE_IN".Localise() : "DM_EXPIRE".Localise(), timeSpan);
        expiryText.text = timer;
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();
        if (change.To == "Active")
        {
            RefreshQuests();
        }
        else if (change.To == "ShowRewards")
        {
            rewardsReceived.GenerateUI("quest");
            GameObject celebrateEffectObject = GameObject.Instantiate(celebrateEffect);
            celebrateEffectObject.transform.SetParent(transform, false);
            
            Singleton<ReceivedRewardsManager>.Instance.Clear("quest");
        }
        else if(change.To == "Inactive" && change.From == "Active")
        {
            // Only the first close after a new quest set marks every quest as seen; later
            // refreshes mark unseen quests as seen inside RefreshQuests instead.
            if (firstTime)
            {
                MarkAllQuestsAsSeen();
            }
            
            firstTime = false;

            // The rating prompt is requested on each close from Active while all quests are
            // completed.
            if (SingletonConfig<DailyQuests>.Instance.AllQuestsCompleted())
            {
                SingletonConfig<Shop>.Instance.GetComponent<RatingPrompt>().RequestShow();
            }
        }
    }

    void MarkAllQuestsAsSeen()
    {
        // Covers both easy and hard quests; an id that is not among the active quests is skipped.
        List<string> questIDs = new List<string>(SingletonConfig<DailyQuests>.Instance.todayEasyQuests);
        questIDs.AddRange(SingletonConfig<DailyQuests>.Instance.todayHardQuests);

        foreach (string quest_id in questIDs)
        {
            int idx = SingletonConfig<QuestManager>.Instance.ActiveQuests.FindIndex(x => x.Id == quest_id);
            Quest quest = null;
            if (idx > -1)
            {
                quest = SingletonConfig<QuestManager>.Instance.ActiveQuests[idx];
                if (!quest.Seen)
                {
                    quest.MarkAsSeen();
                }
            }
        }
    }


    void AutoCompleteBonusLootQuests()
    {
        // Does nothing unless VIP time remains; then each active easy quest whose subcategory is
        // bonus or double loot is told that loot is active.
        if (SingletonConfig<Shop>.Instance.GetComponent<VIP>().SecondsLeft <= 0)
        {
            return;
        }

        foreach (string quest_id in SingletonConfig<DailyQuests>.Instance.todayEasyQuests)
        {
            int idx = SingletonConfig<QuestManager>.Instance.ActiveQuests.FindIndex(x => x.Id == quest_id);
            Quest quest = null;
            if (idx > -1)
            {
                quest = SingletonConfig<QuestManager>.Instance.ActiveQuests[idx];
                if (quest.questSubcategory.Equals(Quest.ESubcategory.ActivateBonusLoot))
                {
                    quest.OnBonusLootActivated();
                }
                else if (quest.questSubcategory.Equals(Quest.ESubcategory.ActivateDoubleLoot))
                {
                    quest.OnDoubleLootActivated();
                }
            }
        }
    }

    /// <summary>
    /// Walks today's easy quests and sorts them into three groups: collectable (Complete but not in
    /// CompletedQuests), uncompleted, then collected, each group keeping the order of the easy
    /// quest list. A collectable quest goes before the first node that is not collectable, and an
    /// uncompleted one before the first collected node. Any other quest, or one finding no such
    /// node, goes last. Example: A collected, B uncompleted, C collectable gives A, then B, A, then
    /// C, B, A.
    /// </summary>
    public LinkedList<Quest> GetSortedQuests()
    {
        LinkedList<Quest> sorted_quests = new LinkedList<Quest>();
        foreach (string quest_id in SingletonConfig<DailyQuests>.Instance.todayEasyQuests)
        {
            int idx = SingletonConfig<QuestManager>.Instance.ActiveQuests.FindIndex(x => x.Id == quest_id);
            Quest quest = null;
            if (idx > -1)
            {
                quest = SingletonConfig<QuestManager>.Instance.ActiveQuests[idx];
            }
            else if (SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(quest_id))
            {
                // A collected quest is no longer active, so its object is fetched from DailyQuests
                // by id.
                quest = SingletonConfig<DailyQuests>.Instance.GetQuest(quest_id);
            }

            if (quest == null)
            {
                Debug.LogError("Quest with id " + quest_id + " not found on ActiveQuests or CompletedQuests");
                continue;
            }

            bool inserted = false;
            bool questComplete = SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(quest.Id);
            for (LinkedListNode<Quest> sq = sorted_quests.First; sq != null && inserted == false; sq = sq.Next )
            {
                bool sqComplete = SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(sq.Value.Id);

                if (quest.Complete && !questComplete )
                {
                    if (sqComplete || !sq.Value.Complete)
                    {
                        sorted_quests.AddBefore(sq, quest);
                        inserted = true;
                    }
                }
                else if( !quest.Complete && sqComplete)
                {
                    sorted_quests.AddBefore(sq, quest);
                    inserted = true;
                }
            }

            if( !inserted )
            {
                sorted_quests.AddLast(quest);
            }
        }

        return sorted_quests;
    }

    public void RefreshQuests()
    {
        // Bonus and double loot quests are updated before sorting, so their Complete state is
        // current when the groups are chosen.
        AutoCompleteBonusLootQuests();
        dailyQuestButtons.Clear();
		foreach (Transform t in questsList.transform)
		{
			Destroy(t.gameObject);
		}

        // Get quests sorted by collectable, uncompleted, completed
        LinkedList<Quest> sorted_quests = GetSortedQuests();

        foreach(Quest quest in sorted_quests)
        {
            if( SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(quest.Id) )
            {
                // Collected quests get Setup called and are flagged seen directly rather than
                // through MarkAsSeen.
                quest.Setup();
                quest.Seen = true;
            }
            else if (!firstTime && !quest.Seen)
            {
                quest.MarkAsSeen();
            }

            // CompleteAll quest needs to overwrite the total number of required objectives completed.
            // -1 because we want to exclude the complete all quest itself.
            if (quest.questSubcategory.Equals(Quest.ESubcategory.CompleteAll))
            {
                ObjectiveCompleteAllDailyQuests[] objectives = quest.GetComponents<ObjectiveCompleteAllDailyQuests>();
                foreach (ObjectiveCompleteAllDailyQuests objective in objectives)
                {
                    // With 6 quests in total, each such objective's quantity becomes 5.
                    objective.quantity = SingletonConfig<DailyQuests>.Instance.GetTotalNumberOfQuests() - 1;
                }
            }

			GameObject questButton = CreateDailyQuestButton(quest, questsList.transform);
			dailyQuestButtons.Add(questButton.GetComponent<DailyQuestButton>());
        }

		if (dailyQuestButtons.Count > 0)
		{
			// The first button, which is the first collectable quest if there is one, is selected
			// so the rewards grid is never left empty while quests exist.
			DailyQuestSelected(dailyQuestButtons[0]);
		}
		// A normalized vertical position of 1 scrolls the list to its top.
		scrollRect.verticalNormalizedPosition = 1;
	}

	/// <summary>
	/// Marks only the given button as selected, clears the rewards grid and fills it from the
	/// rewards for the quest's subcategory; a reward that yields no object is skipped.
	/// </summary>
	void DailyQuestSelected(DailyQuestButton button)
	{
		foreach (DailyQuestButton otherButton in dailyQuestButtons)
		{
			otherButton.SetSelected(otherButton.Equals(button));
		}

		foreach (Transform t in rewardsLayout.transform)
		{
			Destroy(t.gameObject);
		}

		List<RewardContainer> rewards = SingletonConfig<DailyQuests>.Instance.GetRewards(button.Quest.questSubcategory);
		foreach (RewardContainer reward in rewards)
		{
			GameObject rewardGO = reward.CreateRewardGO(true, false);
			if (rewardGO != null)
			{
				rewardGO.transform.localPosition = new Vector3(0, 0, 0);
				rewardGO.transform.SetParent(rewardsLayout.transform, false);
			}
		}
	}

    GameObject CreateDailyQuestButton(Quest quest, Transform parent)
    {
        GameObject newDailyQuestButton = GameObject.Instantiate(questButtonPrefab);

        Quest quest_copy = quest;
        DailyQuestButton daily_quest_button = newDailyQuestButton.GetComponent<DailyQuestButton>();
        daily_quest_button.button.onClick.RemoveAllListeners();
        daily_quest_button.button.onClick.AddListener(delegate { DailyQuestSelected(daily_quest_button); });

		// A quest id found in CompletedQuests means its rewards were already collected.
		daily_quest_button.RewardCollected = SingletonConfig<QuestManager>.Instance.CompletedQuests.Contains(quest.Id);
        daily_quest_button.Quest = quest;
        daily_quest_button.collectButton.onClick.AddListener(delegate { CollectRewards(quest_copy); });

        if (quest.Complete)
        {
            // The pulse is added whenever quest.Complete is true, whether or not the rewards were
            // already collected.
            daily_quest_button.collectButton.gameObject.AddComponent<UIPulse>();
        }

        daily_quest_button.goButton.onClick.RemoveAllListeners();
        // The go button runs the first objective found on the quest; with no objectives it gets no
        // listener.
        List<ObjectiveBase> objectives = new List<ObjectiveBase>(quest.GetComponents<ObjectiveBase>());
        if (objectives.Count > 0)
        {
            daily_quest_button.goButton.onClick.AddListener(() => {
                objectives[0].Go();
            });
        }

        newDailyQuestButton.transform.SetParent(parent, false);

        return newDailyQuestButton;
    }

    void CollectRewards(Quest quest)
    {
        // Fame is turned into one number: level plus one plus the fraction toward the next level,
        // with float casts so the fraction is not lost to integer division. Example: level 2 with
        // 30 of 120 fame gives 3.25.
        float previousFame = Singleton<Session>.Instance.Player.FameLevel + 1 + (float)Singleton<Session>.Instance.Player.Fame / (float)Singleton<Session>.Instance.Player.FameToNextLevel;
        rewardsReceived.previousFame = previousFame;

        quest.CollectRewards(delegate { 
            // Order: read the new fame (the server's rewards are given by now), enter
            // ShowRewards, rebuild the list, then update the front end's count.
            float newFame = Singleton<Session>.Instance.Player.FameLevel + 1 + (float)Singleton<Session>.Instance.Player.Fame / (float)Singleton<Session>.Instance.Player.FameToNextLevel;
            rewardsReceived.newFame = newFame;
            _SM.SendEvent("ShowRewards");
            RefreshQuests();

			int questsCompleted = SingletonConfig<DailyQuests>.Instance.GetNumCompletedQuests();
			int totalQuests = SingletonConfig<DailyQuests>.Instance.GetTotalNumberOfQuests();
			Singleton<FrontEnd>.Instance.UpdateCompletedDailyQuests(questsCompleted, totalQuests);
		});
    }

    public void NewRewardsSet()
    {
        // A new quest set means the next close from Active marks every quest as seen again.
        firstTime = true;

		int questsCompleted = SingletonConfig<DailyQuests>.Instance.GetNumCompletedQuests();
		int totalQuests = SingletonConfig<DailyQuests>.Instance.GetTotalNumberOfQuests();
		Singleton<FrontEnd>.Instance.UpdateCompletedDailyQuests(questsCompleted, totalQuests);
    }

    public void SeenRewardsSet()
    {
        firstTime = false;
    }
}
