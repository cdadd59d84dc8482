/*
 * Tracks which quests the player has active and completed, and decides which new quests to hand
 * out. Active quests are live instances of quest prefabs parented under this object, and
 * ActiveQuests rebuilds its list from those children on every call, so parenting is the only
 * record of what is active. Initialise restores saved state, CompleteQuest records a completion
 * and tells the server, and gameplay events are forwarded to every active quest. When state that
 * can unlock quests changes, ActivateNewQuestsIfNeeded keeps asking GetNextQuest, which filters
 * the configured quests through GetAvailableQuests and GetQuestPool, until nothing more qualifies.
 * CompletedQuests and CompletedChapterQuests are shared by all these paths and also drive the
 * chapter properties.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Onboarding;
using AdvancedInspector;
using System.Linq;

/// <summary>
/// This class looks after quests - what quests are active and when we give new ones
/// </summary>
public class QuestManager : SingletonConfig<QuestManager>
{
    [JsonProperty]
    public int maxActiveQuests;

	/// <summary>
	/// Per-category cap on active non-onboarding quests, indexed by the integer value of
	/// Quest.ECategory; GetAvailableQuests withholds a category once its count of active quests
	/// reaches this value.
	/// </summary>
	[JsonProperty]
	[Collection(typeof(Quest.ECategory))]
	public int[] maxQuestsOfCategory;

    /// <summary>
    /// Every configured quest prefab; the string ActivateQuest and Initialise search it first and
    /// fall back to the daily quests.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<Quest> quests;

    /// <summary>
    /// Sorted by index in Awake; each chapter's quests count is consumed in order as a running
    /// total by the chapter properties below.
    /// </summary>
    public List<Chapter> chapters;

    /// <summary>
    /// Ids of every completed quest, daily ones included; created in Awake and filled by Initialise
    /// and CompleteQuest.
    /// </summary>
    public HashSet<string> CompletedQuests { get; set; }
    /// <summary>
    /// Subset of completed ids that count toward chapter progress; the chapter properties read only
    /// its Count.
    /// </summary>
    public HashSet<string> CompletedChapterQuests { get; set; }

	public Sprite defaultQuestIcon;

	/// <summary>
	/// One icon per category, indexed like maxQuestsOfCategory.
	/// </summary>
	[Collection(typeof(Quest.ECategory))]
	public Sprite[] questCategoryIcons;

    /// <summary>
    /// Read from the JSON key named on the attribute and resolved to an OnboardingStep by the
    /// converter.
    /// </summary>
    [JsonProperty("unlockAchievementTabOnboardingStepId")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public OnboardingStep unlockAchievementTabOnboardingStep;

	/// <summary>
	/// Rebuilds state from saved data: completed ids first, because the string ActivateQuest
	/// refuses completed ids and GetAvailableQuests filters on them, then saved active quests with
	/// their progress, then any newly qualifying quests, then a card count refresh on every active
	/// quest. Either argument may be null and is then skipped.
	/// </summary>
	public void Initialise(Dictionary<string, Quest.Persistence> active_quests, List<string> completed_quests)
    {
        if (completed_quests != null)
        {
            foreach (string quest_id in completed_quests)
            {
                // Ids are looked up among configured quests, then daily quests; an id found in
                // neither is logged and not recorded as completed.
                var quest = quests.Find(x => x.Id == quest_id);
                if (quest == null)
                {
                    quest = SingletonConfig<DailyQuests>.Instance.GetQuest(quest_id);
                }

                if (quest == null)
                {
                    Debug.LogError("Cannot find quest with id " + quest_id);
                    continue;
                }

                CompletedQuests.Add(quest_id);
                // Only regular quests advance the chapter count.
                if (quest.IsRegularQuest())
                {
                    CompletedChapterQuests.Add(quest_id);
                }
            }
        }

        if (active_quests != null)
        {
            // Restored through the Persistence overload, which copies saved progress and calls
            // OnActivate without sending activate_quest to the server.
            foreach (var persistence in active_quests.Values)
            {
                ActivateQuest(persistence);
            }
        }

        // Runs after restoring so the restored quests already count against the category caps.
        ActivateNewQuestsIfNeeded();
        
        //Update the numbers on the quest/achievement cards
        OnRefreshCardCount();
    }

    /// <summary>
    /// Keeps activating the next eligible quest until GetNextQuest returns null. Each activation
    /// adds a child, so that quest leaves the available pool and its category count rises, which is
    /// what lets the loop end.
    /// </summary>
    private void ActivateNewQuestsIfNeeded()
    {
        // Unity's object-to-bool conversion ends the loop on null.
        for (var quest = GetNextQuest(); quest; quest = GetNextQuest())
        {
            if (quest != null)
            {
                ActivateQuest(quest);
            }
        }
    }

    /// <summary>
    /// Creates the completion sets that Initialise and CompleteQuest add to, then orders chapters
    /// by index; the subtracting comparer gives ascending order, e.g. indices 3, 1, 2 become 1, 2,
    /// 3.
    /// </summary>
    protected override void Awake()
    {
        CompletedQuests = new HashSet<string>();
        CompletedChapterQuests = new HashSet<string>();

        base.Awake();

		//Sort the chapters by their index
		chapters.Sort((x, y) => x.index - y.index);
	}

	/// <summary>
	/// Marks a quest complete locally, tells the server, applies the server's reply, destroys the
	/// quest instance and hands out replacements. When a callback is given, ConnectingUI is pushed
	/// here and popped when the reply arrives, and the callback runs after the reply is applied;
	/// without one, no ConnectingUI is shown.
	/// </summary>
	public void CompleteQuest(Quest q, Action action = null)
    {
        if (action != null)
        {
            Singleton<ConnectingUI>.Instance.Push();
        }

        // Recorded immediately, before the server answers, so the replacement search at the end
        // already treats this quest as done.
        CompletedQuests.Add(q.Id);
        // Here the chapter set takes every non-achievement quest, chosen by category rather than
        // by IsRegularQuest.
        if (q.questCategory != Quest.ECategory.Achievement)
        {
            CompletedChapterQuests.Add(q.Id);
        }

        SingletonConfig<OnboardingManager>.Instance.SendEvent("QuestComplete");

        var cmd = new CommandManager.Command();
        cmd.cmd = "complete_quest";
        cmd.args.Add("quest", q.Id);
        var packet = new CommandManager.Packet();
        packet.commands.Add(cmd);

        // The reply is read as an array whose first element holds a resp object; the first block
        // activates quests the server started, the second grants daily quest rewards.
        packet.validate = (response) =>
        {
            if (action != null)
            {
                Singleton<ConnectingUI>.Instance.Pop();
            }

            Debug.Log("Server  response: " + response);
            var responseArray = response as JArray;
            var innerResp = responseArray[0]["resp"] as JObject;
            {
                JToken jActivatedQuests;
                if (innerResp.TryGetValue("activatedQuests", out jActivatedQuests))
                {
                    var activatedQuests = JsonConvert.DeserializeObject<List<string>>((innerResp["activatedQuests"]).ToString());
                    foreach (var aq in activatedQuests)
                    {
                        // The string overload instantiates the quest but neither sends
                        // activate_quest nor calls OnActivate.
                        ActivateQuest(aq);
                    }
                }
            }

            {
                JToken jDailyQuestRewards;
                if (innerResp.TryGetValue("dailyQuestRewards", out jDailyQuestRewards))
                {
                    var dailyQuestRewards = JsonConvert.DeserializeObject<List<string>>((innerResp["dailyQuestRewards"]).ToString());

                    // Each returned id is matched against every daily quest reward; ids with no
                    // match are logged and skipped.
                    var allpos = SingletonConfig<DailyQuests>.Instance.GetAllRewards();

                    var randomRewardsIds = JsonConvert.DeserializeObject<List<string>>((innerResp["randomRewardIds"]).ToString());

                    foreach (var pos in dailyQuestRewards)
                    {
                        RewardContainer reward = allpos.Find(x => x.Id == pos);

                        if (reward)
                        {

                            string rewardId = null;


                            // Random reward sets draw from randomRewardIds in order from the
                            // front, e.g. with ids [a, b] the first random set gets a, the second
                            // b, and any third gets null.
                            if (reward.IsRandomRewardSet() && randomRewardsIds.Count > 0)
                            {
                                rewardId = randomRewardsIds[0];
                                randomRewardsIds.RemoveAt(0);
                            }

                            if (reward.IsOnDemandCard())
                            {
                            }
                            else
                            {
                                reward.GiveReward("quest", false, null, rewardId, -1);
                            }

                        }
                        else
                        {
                            Debug.LogError("Couldn't find daily quest reward with id: " + pos);
                        }
                    }
                }
                // The callback runs once the reply is handled, whether or not daily rewards were
                // present.
                if (action != null)
                {
                    action.Invoke();
                }
            }
            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);

        // Unity destroys the object at the end of the frame, so it is still a child during the
        // search below; being in CompletedQuests already keeps it out of the category counts and
        // the pool.
        Destroy(q.gameObject);

        //See if we can kick off any new quests now this one is completed
        ActivateNewQuestsIfNeeded();
	}

    /// <summary>
    /// Splits the available quests into onboarding quests, kept in config order, and per-category
    /// lists of the rest; a category gets a list only on its first quest, so no empty category
    /// appears.
    /// </summary>
    private void GetQuestPool(ref List<Quest> onboarding_quests, ref Dictionary<Quest.ECategory, List<Quest>> categorised_quests)
    {
        var available = GetAvailableQuests();

        foreach (var a in available)
        {
            if (a.OnboardingQuest)
            {
                onboarding_quests.Add(a);
            }
            else
            {
                if (categorised_quests.ContainsKey(a.questCategory))
                {
                    categorised_quests[a.questCategory].Add(a);
                }
                else
                {
                    categorised_quests[a.questCategory] = new List<Quest>{ a };
                }
            }
        }
    }

    /// <summary>
    /// Returns configured quests that could be activated now: not completed, not active, with all
    /// prerequisites met and a category under its cap. Onboarding quests skip the cap and are not
    /// counted toward it.
    /// </summary>
    private List<Quest> GetAvailableQuests()
    {
        var active_quests = ActiveQuests;

        // Work out how many active quests there are in each category
        int[] num_active = new int[15];
        foreach (var aq in active_quests)
        {
            if (!CompletedQuests.Contains(aq.Id) && !aq.OnboardingQuest)
            {
                num_active[(int)aq.questCategory]++;
            }
        }

		// Only the configured list is searched, so daily quests are never offered by this path.
		List<Quest> available = quests.FindAll(x => !CompletedQuests.Contains(x.Id));

		// Remove any currently active quest
		available.RemoveAll(x => active_quests.Find(y => y.Id == x.Id) != null);

		// Remove any available quests whose prerequisites we haven't completed
		available.RemoveAll(
            x =>
            {
                bool has_completed_prerequisites = true;
                // A quest with any prerequisite not completed is removed; an empty prerequisite
                // list passes.
                foreach (var pq in x.prerequisiteQuests)
                {
                    if (!CompletedQuests.Contains(pq.Id))
                    {
                        has_completed_prerequisites = false;
                    }
                }

                return !has_completed_prerequisites;
            }
        );

        bool skip=false;
        
		if (!skip) {
			available.RemoveAll (
				x => x.prerequisiteDungeon != null && !Singleton<Session>.Instance.Player.HasCompletedDungeon (x.prerequisiteDungeon));

			available.RemoveAll (
				x => x.prerequisiteOnboardingStep != null && !Singleton<Session>.Instance.Player.HasCompletedOnboardingStep (x.prerequisiteOnboardingStep));

			available.RemoveAll (
				x =>
				{
					// An empty archetype list means no archetype requirement.
					if (x.prerequisiteArchetypes.Count == 0)
						return false;

					// Every listed archetype must be owned and at least
					// prerequisiteArchetypeLevel; one missing or lower archetype removes the
					// quest.
					foreach (var pa in x.prerequisiteArchetypes)
					{
						var a = Singleton<Session>.Instance.Player.Archetypes.Find (y => y.Id == pa.Id);
						if (a == null || a.Level < x.prerequisiteArchetypeLevel)
						{
							return true;
						}
					}

					return false;
				});


            // Removed when the player's fame level is below the requirement; an equal level
            // passes.
            available.RemoveAll(x => x.fameLevelRequired > Singleton<Session>.Instance.Player.FameLevel);
        }

        // Remove quests whose category already has the maximum number of active ones
        available.RemoveAll(
            x =>
            {
                if (x.OnboardingQuest)
                {
                    return false;
                }

                // Example: with a cap of 2 and two active quests in that category, every quest of
                // that category is removed; a cap of 0 bars the category entirely.
                return num_active[(int)x.questCategory] >= maxQuestsOfCategory [(int)x.questCategory];
            }
        );

        return available;
    }

    /// <summary>
    /// Chooses one quest to activate next, or null. The first onboarding quest wins outright;
    /// otherwise categories are visited in the dictionary's enumeration order and the first that
    /// yields a quest is used. Most categories return a random member, using Random.Range with an
    /// exclusive upper bound so every index is reachable. Hero ability unlock quests use the
    /// level-balancing rule below, and if that yields nothing the next category is tried.
    /// </summary>
    private Quest GetNextQuest()
    {
        var onboarding_quest_pool = new List<Quest>();
        var categorised_quest_pool = new Dictionary<Quest.ECategory, List<Quest>>();

        GetQuestPool(ref onboarding_quest_pool, ref categorised_quest_pool);

        if (onboarding_quest_pool.Count > 0)
        {
            return onboarding_quest_pool[0];
        }

        if (categorised_quest_pool.Count > 0)
        {
            foreach (var pair in categorised_quest_pool)
            {
                if (pair.Value.Count > 0)
                {
                    if (pair.Key == Quest.ECategory.HeroUnlockAbility)
                    {
                        //find the first active ability quest

                        Quest active_quest = null;
                        // Finds an already active, incomplete ability quest to balance the new
                        // choice against.
                        var active_quests = ActiveQuests;
                        foreach (var aq in active_quests)
                        {
                            if (!CompletedQuests.Contains(aq.Id) && !aq.OnboardingQuest && aq.questCategory == Quest.ECategory.HeroUnlockAbility)
                            {
                                active_quest = aq;
                                break;
                            }
                        }

                        //see if there's a low/high quest
                        var ability_quests = pair.Value;

                        //remove any quests whos archetype we havent unlocked
                        ability_quests.RemoveAll(x =>
                        {
                            // Quests without an archetype, or whose archetype the player has not
                            // hired, are dropped from this call's pool.
                            if (x.archetype)
                            {
                                var session_archetype = Singleton<Session>.Instance.Player.Archetypes.Find(ax => ax.Id == x.archetype.Id);
                                return session_archetype == null;
                            }
                            return true;

                        });

                        if (ability_quests.Count > 0)
                        {
                            // Ascending by the player's level of each quest's archetype, so index
                            // 0 is the lowest and the last the highest.
                            ability_quests.Sort((x, y) =>
                            {
                                if (x.archetype && y.archetype)
                                {

                                    var session_archetype_x = Singleton<Session>.Instance.Player.Archetypes.Find(ax => ax.Id == x.archetype.Id);
                                    var session_archetype_y = Singleton<Session>.Instance.Player.Archetypes.Find(ay => ay.Id == y.archetype.Id);

                                    if (session_archetype_x && session_archetype_y)
                                    {
                                        return session_archetype_x.Level - session_archetype_y.Level;
                                    }

                                }
                                return 0;
                            });

                            int targetLevel = -1;
                            // With an active ability quest, the target is the opposite end of the
                            // level range from where its archetype sits.
                            if (active_quest && active_quest.archetype)
                            {
                                var active_quest_archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == active_quest.archetype.Id);
                                int level = active_quest_archetype.Level;

                                Debug.Log("Got an active quest - archetype is level " + level);

								var low_archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x =>	x.Id == ability_quests[0].archetype.Id);
								var high_archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == ability_quests[ability_quests.Count - 1].archetype.Id);
								
								int low_level = low_archetype.Level;
								int high_level = high_archetype.Level;

								// f is the active archetype's position between the lowest and
								// highest candidate levels. Example: low 2, high 10, active 4
								// gives f = 0.25, so the target is level 10; active 8 gives 0.75,
								// so level 2. If low and high are equal, both branches target that
								// one level.
								float f = (float)(level - low_level) / (float)(high_level - low_level);
								
								bool low_guy = f < 0.5f;

								Debug.Log(string.Format("f={0} low_guy={1}", f, low_guy));

                                if (low_guy)
                                {
                                    active_quest_archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == ability_quests[ability_quests.Count - 1].archetype.Id);
                                    targetLevel = active_quest_archetype.Level;
                                }
                                else
                                {
                                    active_quest_archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == ability_quests[0].archetype.Id);
                                    targetLevel = active_quest_archetype.Level;
                                }

                            }
                            else
                            {
                                // Without an active ability quest, the lowest level archetype is
                                // the target.
                                var session_archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == ability_quests[0].archetype.Id);
                                targetLevel = session_archetype.Level;

                                Debug.Log("No active quest - lets give back a low level one... Level=" + targetLevel);

                            }



                            //Build list of quests that have the same level archetype as this quest.
                            List<Quest> availablequestsWithSameLevelArchetype = new List<Quest>();
                            // All candidates whose archetype is at the target level are pooled and
                            // one is picked at random.
                            foreach (Quest aq in ability_quests)
                            {
                                var session_archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => x.Id == aq.archetype.Id);
                                if (session_archetype && session_archetype.Level == targetLevel)
                                {
                                    availablequestsWithSameLevelArchetype.Add(aq);
                                }
                            }


                            //Select a random quest from this list
                            if (availablequestsWithSameLevelArchetype.Count > 0)
                            {
                                Debug.Log("Choosing from a pool of " + availablequestsWithSameLevelArchetype.Count);
                                foreach (var q in availablequestsWithSameLevelArchetype)
                                {
                                    Debug.Log(q.LocalisedQuestName);
                                }
                                return availablequestsWithSameLevelArchetype[UnityEngine.Random.Range(0, availablequestsWithSameLevelArchetype.Count)];
                            }
                        }
                    }
                    else
                    {
                        return pair.Value[UnityEngine.Random.Range(0, pair.Value.Count)];
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Instantiates the quest with this id as a child of this object, which is what makes it
    /// active, and unlocks its onboarding step if it names one. Looks in the configured list, then
    /// daily quests; returns null for unknown or already completed ids. It neither contacts the
    /// server nor calls OnActivate; the private overloads do that.
    /// </summary>
    public Quest ActivateQuest(string quest_id)
    {
        var quest = quests.Find(x => x.Id == quest_id);
        if (quest == null)
        {
            quest = SingletonConfig<DailyQuests>.Instance.GetQuest(quest_id);
        }

        if (quest == null)
        {
            Debug.LogError("Cannot find quest with id " + quest_id);
            return null;
        }

        if (CompletedQuests.Contains(quest_id))
        {
            Debug.Log("Trying to activate a quest we've already completed - bailing out");
            return null;
        }

        var instance = Instantiate(quest.gameObject);
        instance.transform.SetParent(transform);
		var qq = instance.GetComponent<Quest>();
		if (qq && qq.activateOnboardingStep)
		{
			SingletonConfig<OnboardingManager>.Instance.UnlockStep(qq.activateOnboardingStep);
		}

		return qq;
	}

    /// <summary>
    /// Restores a saved quest: copies its stored progress into the new instance before OnActivate,
    /// with no server command.
    /// </summary>
    private void ActivateQuest(Quest.Persistence persistence)
    {
        var q = ActivateQuest(persistence.configId);
        if (q != null)
        {
            q.CopyFromPersistence(persistence);
            q.OnActivate();
        }
    }

	/// <summary>
	/// Activates a newly chosen quest, reports it with activate_quest, and calls OnActivate without
	/// waiting for the reply, which is only logged.
	/// </summary>
	private void ActivateQuest(Quest quest)
	{
		var q = ActivateQuest(quest.Id);
		if (q != null)
		{
			var cmd = new CommandManager.Command();
			cmd.cmd = "activate_quest";
			cmd.args.Add("quest", quest.Id);
			var packet = new CommandManager.Packet();
			packet.commands.Add(cmd);
			packet.validate = (response) =>
			{
				Debug.Log("Server  response: " + response);
				return true;
			};

			Singleton<CommandManager>.Instance.AddPacket (packet);

			q.OnActivate();
		}
	}

	/// <summary>
	/// Builds a new list from the direct children on every call, so callers may alter it freely and
	/// each call walks the hierarchy again.
	/// </summary>
	public List<Quest> ActiveQuests
	{
		get
		{
            var active_quests = new List<Quest>();
		    foreach (Transform t in transform)
            {
		        active_quests.Add(t.GetComponent<Quest>());
            }
		    return active_quests;
		}
	}

	/// <summary>
	/// True when any active quest is finished and awaiting collection or has not been seen yet.
	/// </summary>
	public bool HasRewardToCollectOrUnseenQuest()
	{
		foreach (var q in ActiveQuests)
		{
			{
				if (q.Complete || !q.Seen)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Like the check above but ignores daily quests and unseen state.
	/// </summary>
	public bool HasRegularRewardToCollect()
    {
        foreach (var q in ActiveQuests)
        {
            {
                if (q.Complete && !q.IsDailyQuest())
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True when some active quest names this step as its activation step.
    /// </summary>
    public bool ShouldOnboardingStepActivate(OnboardingStep step)
    {
        foreach (var q in ActiveQuests)
        {
            if (q.activateOnboardingStep == step)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each forwarding handler below calls the same method on every active quest; ForEach runs over
    /// the fresh snapshot from ActiveQuests, so children added or removed during a callback do not
    /// disturb it.
    /// </summary>
    public void OnKill(Combatant killer, Combatant c)
    {
        // Dropped when either combatant is null or destroyed, via Unity's object-to-bool
        // conversion.
        if (killer && c)
        {
            ActiveQuests.ForEach(x => x.OnKill(killer, c));
        }
    }

    public void OnDealDamage(Combatant dealer, int amount, Combatant c)
    {
        if (dealer && c)
        {
            ActiveQuests.ForEach(x => x.OnDealDamage(dealer, amount, c));
        }
    }

    public void OnHeal(Combatant healer, int amount, Combatant c)
    {
        if (healer && c)
        {
            ActiveQuests.ForEach(x => x.OnHeal(healer, amount, c));
        }
    }

    public void OnShield(Combatant shielder, int amount, Combatant c)
    {
        if (shielder && c)
        {
            ActiveQuests.ForEach(x => x.OnShield(shielder, amount, c));
        }
    }

    /// <summary>
    /// Dungeon completion can satisfy prerequisiteDungeon, so the pool is checked for new quests
    /// after the active ones are updated.
    /// </summary>
    public void OnDungeonComplete(DungeonBase d, bool raided)
    {
        ActiveQuests.ForEach(x => x.OnDungeonComplete(d, raided));
        ActivateNewQuestsIfNeeded();
    }

    /// <summary>
    /// New onboarding progress can satisfy prerequisiteOnboardingStep.
    /// </summary>
    public void OnCompleteOnboardingStep()
    {
        ActivateNewQuestsIfNeeded();
    }

    public void OnCollectGold(int gold)
    {
        ActiveQuests.ForEach(x => x.OnCollectGold(gold));
    }

    public void OnRefreshCardCount()
    {
        ActiveQuests.ForEach(x => x.OnRefreshCardCount());
    }

    public void OnCollectStars(DungeonBase d, DungeonBase.EDungeonDifficulty difficulty, int stars)
    {
        ActiveQuests.ForEach(x => x.OnCollectStars(d, difficulty, stars));
    }

    public void OnUpgradeCard(Card card, int levels)
    {
        // Upgrades of zero or fewer levels are not forwarded.
        if (levels > 0)
        {
            ActiveQuests.ForEach(x => x.OnUpgradeCard(card, levels));
        }
    }

    public void OnCollectCraftingMaterial(CraftingMaterial m, int amount)
    {
        ActiveQuests.ForEach(x => x.OnCollectCraftingMaterial(m, amount));
    }

    public void OnEvolveCard(Card card)
    {
        ActiveQuests.ForEach(x => x.OnEvolveCard(card));
    }

    public void OnPutCardInDeck(Card card)
    {
        ActiveQuests.ForEach(x => x.OnPutCardInDeck(card));
    }

    public void OnUnlockAbility(Archetype archetype, ArchetypeAbility ability)
    {
        ActiveQuests.ForEach(x => x.OnUnlockAbility(archetype, ability));
    }

    public void OnUpgradeAbility(Archetype archetype, ArchetypeAbility ability)
    {
        ActiveQuests.ForEach(x => x.OnUpgradeAbility(archetype, ability));
    }

    /// <summary>
    /// Level-ups can satisfy prerequisiteArchetypeLevel and change which ability quest is chosen.
    /// </summary>
    public void OnArchetypeLevelUp(Archetype archetype)
    {
        ActiveQuests.ForEach(x => x.OnArchetypeLevelUp(archetype));
        ActivateNewQuestsIfNeeded();
    }

    public void OnBeatGauntletWave(int wave, int floor)
    {
        ActiveQuests.ForEach(x => x.OnBeatGauntletWave(wave, floor));
    }

    public void OnBeatGauntletRoom(int room, int floor)
    {
        ActiveQuests.ForEach(x => x.OnBeatGauntletRoom(room, floor));
    }

    public void OnAddFeederCard(FeederCard c)
    {
        ActiveQuests.ForEach(x => x.OnAddFeederCard(c));
    }

    public void OnAddWildcard(Wildcard c)
    {
        ActiveQuests.ForEach(x => x.OnAddWildcard(c));
    }

    public void OnPitVictory()
    {
        ActiveQuests.ForEach(x => x.OnPitVictory());
    }

    public void OnPitDefeat()
    {
        ActiveQuests.ForEach(x => x.OnPitDefeat());
    }

    /// <summary>
    /// Hiring adds an archetype, which archetype prerequisites and the ability quest choice look
    /// up.
    /// </summary>
    public void OnHireArchetype(Archetype a)
    {
        ActiveQuests.ForEach(x => x.OnHireArchetype(a));
        ActivateNewQuestsIfNeeded();
    }

    public void OnSetPlayerName()
    {
        ActiveQuests.ForEach(x => x.OnSetPlayerName());
    }

    public void OnBuyCardPack()
    {
        ActiveQuests.ForEach(x => x.OnBuyCardPack());
    }

    public void OnCollectGauntletReward(int level, int dungeon)
    {
        Debug.Log("OnCollectGauntletReward: " + level + " " + dungeon);
        ActiveQuests.ForEach(x => x.OnCollectGauntletReward(level, dungeon));
    }

    public void OnTrainArchetype(Archetype a)
    {
        ActiveQuests.ForEach(x => x.OnTrainArchetype(a));
    }

    public void OnSellCard(Card c)
    {
        ActiveQuests.ForEach(x => x.OnSellCard(c));
    }

    public void OnConvertGold(bool multi_use)
    {
        ActiveQuests.ForEach(x => x.OnConvertGold(multi_use));
    }

    public void OnJoinGuild()
    {
        ActiveQuests.ForEach(x => x.OnJoinGuild());
    }

    public void OnRequestBoostersGuild(Card.ECardElement element)
    {
        ActiveQuests.ForEach(x => x.OnRequestBoostersGuild(element));
    }

    public void OnDonateBoostersGuild(Card.ECardElement element)
    {
        ActiveQuests.ForEach(x => x.OnDonateBoostersGuild(element));
    }

    public void OnCollectGiftBoxGuild()
    {
        ActiveQuests.ForEach(x => x.OnCollectGiftBoxGuild());
    }

    public void OnBountyCompleted(string bountyId, List<Archetype> archetypes)
    {
        ActiveQuests.ForEach(x => x.OnBountyCompleted(bountyId, archetypes));
    }

    public void OnBountyStarted(string bountyId, List<Archetype> archetypes)
    {
        ActiveQuests.ForEach(x => x.OnBountyStarted(bountyId, archetypes));
    }

    public void OnGuildWarBattleWin()
    {
        ActiveQuests.ForEach(x => x.OnGuildWarBattleWin());
    }

    public void OnGuildWarBattleLose()
    {
        ActiveQuests.ForEach(x => x.OnGuildWarBattleLose());
    }

    public void OnBonusLootActivated()
    {
        ActiveQuests.ForEach(x => x.OnBonusLootActivated());
    }
    
    public void OnDoubleLootActivated()
    {
        ActiveQuests.ForEach(x => x.OnDoubleLootActivated());
    }

    public void OnFreePackOpened()
    {
        ActiveQuests.ForEach(x => x.OnFreePackOpened());
    }

    public void OnDailyQuestCompleted()
    {
        ActiveQuests.ForEach(x => x.OnDailyQuestCompleted());
    }

    /// <summary>
    /// Walks the chapters accumulating their quest counts and returns the first whose running total
    /// exceeds the completed chapter quest count. Example: counts [3, 5] with 4 completed give
    /// totals 3 then 8, so the second chapter. Returns null once every chapter is done.
    /// </summary>
    public Chapter CurrentChapter
    {
        get {
            int total = 0;
            for (int i=0;i<chapters.Count;i++)
            {
                total += chapters[i].quests;
                if (CompletedChapterQuests.Count < total)
                {
                    return chapters[i];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Zero-based index found the same way; once every chapter is done it returns chapters.Count.
    /// </summary>
    public int CurrentChapterNumber
    {
        get
        {
            int total = 0;
            int chapterNum = 0;
            for (int i = 0; i < chapters.Count; i++)
            {
                total += chapters[i].quests;
                if (CompletedChapterQuests.Count < total)
                {
                    return chapterNum;
                }
                chapterNum++;
            }
            return chapterNum;
        }
    }

    /// <summary>
    /// Fraction of the current chapter done: with counts [3, 5] and 4 completed, (4 - 3) / 5 = 0.2.
    /// Returns 0 when every chapter is done.
    /// </summary>
    public float CurrentChapterProgress
    {
        get
        {
            int total = 0;
            for (int i = 0; i < chapters.Count; i++)
            {
                if (CompletedChapterQuests.Count < total + chapters[i].quests)
                {
                    return (float)(CompletedChapterQuests.Count - total) / (float)chapters[i].quests;
                }
                total += chapters[i].quests;
            }
            return 0;
        }
    }
}
