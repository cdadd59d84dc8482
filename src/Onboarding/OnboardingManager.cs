namespace Onboarding
{
  using AdvancedInspector;
  using Newtonsoft.Json;
  using System.Collections.Generic;
  using System.Linq;
  using UnityEngine;

  /// <summary>
  /// This is an independent singleton class that controls the onboarding flow.
  /// This class creates child GameObject onboarding steps, and clears destroyed
  /// steps from the active list every Update.
  /// </summary>
  public class OnboardingManager : SingletonConfig<OnboardingManager>
  {
    /// <summary>
    /// Struct to manage an onboarding string
    /// </summary>
    [System.Serializable]
    public class OnboardingString
    {
      [Inspect]
      public string Text;
    }

    /// <summary>
    /// Enum of onboarding strings
    /// </summary>
    public enum EOnboardingString
    {
      /// <summary>
      /// NumOnboardingStrings is a count and must stay last.
      /// </summary>
      HighLevelCardFeed,
      RareCardFeed,

      NumOnboardingStrings
    }

    /// <summary>
    /// Dictionary of onboarding strings.
    /// </summary>
    [System.Serializable]
    public class OnboardingStringDictionary : UDictionary<string, OnboardingString>
    {
    }

    /// <summary>
    /// The active strings mapped with their ids. Steps can add their own strings, or override existing ones.
    /// </summary>
    private Dictionary<string, OnboardingString> activeStrings;

    /// <summary>
    /// The logging category is onboarding.
    /// </summary>
    public static string rewardCategory = "onboarding";

    /// <summary>
    /// These are the completable steps.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<OnboardingStep> steps;

    /// <summary>
    /// These are the unlockable steps. They need to be unlocked by a step before they can be started.
    /// </summary>
    [JsonProperty]
    [JsonConverter(typeof(ConfigResourceListConverter))]
    public List<OnboardingStep> unlockedSteps;

    /// <summary>
    /// These components control the transitions between different onboarding messages.
    /// </summary>
    public OnboardingMessageUI ActiveMessage { get; set; }

    /// <summary>
    /// The conversation UI we use sometimes.
    /// </summary>
    public ConversationUI ActiveConversation { get; set; }

    /// <summary>
    /// A prefab that is used for popping up messages with information about cards/dungeons/stuff when the player clicks on them.
    /// </summary>
    public GameObject ModalOnboardingPrefab;

    /// <summary>
    /// Prefab to use to display the onboarding conversations.
    /// </summary>
    public GameObject ConversationUIPrefab;

    [System.Serializable]
    public class NarratorInfo
    {
      public Sprite Banner;
      public Color BannerTextColor;
      public Color BubbleTint;
      public Color BodyTextColor;
      public OnDemandGameObject NarratorPrefab;
      public Vector2 PositionOffset;
      public Vector2 BubblePos;
      public float RotationOffset;
    }

    [Collection(typeof(ENarrator))]
    public NarratorInfo[] Narrators;

    public GameObject HighlightPrefab;
    public GameObject TapIndicator;
    public GameObject FocusIndicator;
    public GameObject DragIndicator;

    /// <summary>
    /// JSON name differs from the field name and refers to the dungeon by id.
    /// </summary>
    [JsonProperty("dungeonToAllowRatingId")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public DungeonBase dungeonToAllowRating;
    [JsonProperty]
    public int numArchetypesToAllowRating;

    /// <summary>
    /// Create GameObjects for UI that get resused. We can't use the pooling for this because the UI
    /// is destroyed when it's removed from the scene.
    /// </summary>
    private Dictionary<string, GameObject> PooledUIObjects;

    public List<Archetype> SkipArchetypes;
    public List<DungeonBase> SkipDungeons;

    [System.Serializable]
    public class SkipData
    {
      public List<Archetype> archetypes;
      public List<OnboardingStep> steps;
      public List<DungeonBase> dungeons;
      public List<Quest> quests;
    }
    public SkipData trainingGroundSkip;

    /// <summary>
    /// Check to see if we should skip the onboarding
    /// </summary>
    public bool SkipOnboarding
    {
      // Always false, so every skip branch below is currently never taken.
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Check to see if we should skip the training ground
    /// </summary>
    public bool SkipTrainingGround
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Awake
    /// </summary>
    protected override void Awake()
    {
      // Created before base.Awake so the pool exists before any singleton setup can use
      // GetPooledUI.
      PooledUIObjects = new Dictionary<string, GameObject>();
      base.Awake();
    }

    public void Initialise()
    {
      // The order matters. Steps are instantiated first, then forced completions are checked, and
      // only then are follow-ons of completed steps unlocked. UnlockStep only finds child objects
      // that already exist.
      activeSteps = new List<OnboardingStep>();

      if (SkipOnboarding)
      {
        foreach (Archetype archetype in SkipArchetypes)
        {
          if (!Singleton<Session>.Instance.Player.HasArchetype(archetype))
          {
            Singleton<Session>.Instance.Player.AddArchetype(archetype, false, "add_archetype");
          }
        }

        foreach (DungeonBase skippedDungeon in SkipDungeons)
        {
          DungeonSequence dungseq = null;
          foreach (DungeonSequence ds in SingletonConfig<DungeonManager>.Instance.dungeonSequences)
          {
            // If several sequences contain the dungeon, the last match wins.
            if (ds.dungeons.Contains(skippedDungeon as Dungeon))
            {
              dungseq = ds;
            }
          }

          if (dungseq)
          {
            // Seven stars are granted per skipped dungeon on normal difficulty.
            int numStarsToGive = 7;
            Singleton<Session>.Instance.Player.AddDungeonStars(skippedDungeon, numStarsToGive);
            SingletonConfig<QuestManager>.Instance.OnCollectStars(skippedDungeon, DungeonBase.EDungeonDifficulty.NORMAL, numStarsToGive);
            Singleton<Session>.Instance.Player.OnDungeonComplete(dungseq, skippedDungeon, true);
            SingletonConfig<QuestManager>.Instance.OnDungeonComplete(skippedDungeon, false);
          }
        }
      }

      // AddStep calls AddStrings on active steps, so this must be created before any step is
      // added.
      activeStrings = new Dictionary<string, OnboardingString>();

      foreach (OnboardingStep step in steps)
      {
        AddStep(step, true);
      }

      foreach (OnboardingStep step in unlockedSteps)
      {
        // An unlockable step starts active only if the quest manager says it should. Otherwise it
        // is created inactive and waits for UnlockStep.
        if (SingletonConfig<QuestManager>.Instance.ShouldOnboardingStepActivate(step))
        {
          AddStep(step, true);
        }
        else
        {
          AddStep(step, false);
        }
      }

      foreach (OnboardingStep step in steps)
      {
        CheckForMustAlsoCompleteSteps(step);
      }

      foreach (OnboardingStep step in unlockedSteps)
      {
        CheckForMustAlsoCompleteSteps(step);
      }

      foreach (OnboardingStep step in steps)
      {
        if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(step))
        {
          if (step.FollowOnSteps != null)
          {
            foreach (OnboardingStep followonStep in step.FollowOnSteps)
            {
              UnlockStep(followonStep.name);
            }
          }
        }
      }

      foreach (OnboardingStep step in unlockedSteps)
      {
        if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(step))
        {
          if (step.FollowOnSteps != null)
          {
            foreach (OnboardingStep followonStep in step.FollowOnSteps)
            {
              UnlockStep(followonStep.name);
            }
          }
        }
      }
    }

    /// <summary>
    /// Creates the step as a child, unless it is already complete or its requiredActiveStep has
    /// been completed. Inactive instances are not tracked in activeSteps until they are unlocked.
    /// </summary>
    public void AddStep(OnboardingStep step, bool active)
    {
      if (SkipOnboarding)
      {
        return;
      }

      bool hasBeenCompleted = Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(step);
      if (!hasBeenCompleted)
      {
        if (step.requiredActiveStep == null || !Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(step.requiredActiveStep))
        {
          GameObject instance = GameObject.Instantiate(step.gameObject);
          instance.SetActive(active);
          instance.transform.SetParent(transform);
          if (active)
          {
            var s = instance.GetComponent<OnboardingStep>();
            if (s)
            {
              s.AddStrings();
              activeSteps.Add(s);
            }
          }
        }
      }
    }

    /// <summary>
    /// When a step is complete, any of its MustAlsoCompleteSteps still incomplete are unlocked and
    /// forced to activate.
    /// </summary>
    public void CheckForMustAlsoCompleteSteps(OnboardingStep step)
    {
      if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(step))
      {
        foreach (OnboardingStep step_to_complete in step.MustAlsoCompleteSteps)
        {
          if (!Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(step_to_complete))
          {
            OnboardingStep unlocked_step = UnlockStep(step_to_complete.name);
            if (unlocked_step != null)
            {
              unlocked_step.ForceActivation = true;
            }
          }
        }
      }
    }

    public void UnlockStep(OnboardingStep step)
    {
      UnlockStep(step.name);
    }

    /// <summary>
    /// Matches children by name prefix, because instantiated clones carry a suffix on the prefab
    /// name. The first match wins, so a step whose name is a prefix of another can select the wrong
    /// one. Calling this twice adds the step to activeSteps twice.
    /// </summary>
    public OnboardingStep UnlockStep(string name)
    {
      foreach (Transform child in transform)
      {
        if (child.gameObject.name.StartsWith(name))
        {
          child.gameObject.SetActive(true);
          Debug.Log("Activating step: " + child);

          var s = child.GetComponent<OnboardingStep>();
          if (s)
          {
            s.AddStrings();
            activeSteps.Add(s);
          }

          return s;
        }
      }

      return null;
    }

    /// <summary>
    /// Returns true if there is no onboarding left to do
    /// </summary>
    public bool OnboardingComplete
    {
      get
      {
        // False before Initialise, because activeSteps is still null. Destroyed steps leave the
        // list only in the next Update.
        return activeSteps != null && activeSteps.Count == 0;
      }
    }

    public void CompleteStep(OnboardingStep s, System.Action action = null)
    {
      // Open dungeon sequences are cleared even when the step is already complete, since
      // completion can change which dungeons are open.
      SingletonConfig<DungeonManager>.Instance.CachedOpenDungeonSequences = null;

      // A duplicate completion is ignored, so rewards are not granted twice and no second packet
      // is sent.
      if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(s))
      {
        return;
      }

      if (s.analyticsStep)
      {
        Analytics.OnCompleteOnboardingStep(s);
      }

      Singleton<Session>.Instance.Player.SetOnboardingStepAsComplete(s);
      SingletonConfig<QuestManager>.Instance.OnCompleteOnboardingStep();

      if (s.FollowOnSteps != null)
      {
        foreach (OnboardingStep step in s.FollowOnSteps)
        {
          UnlockStep(step.name);
        }
      }

      // Get the containers
      var containers = new List<string>();
      var containers_in_step = s.GetComponents<RewardContainer>();
      foreach (RewardContainer reward in containers_in_step)
      {
        containers.Add(reward.Id);
      }

      // Or the old style rewards
      var rewards = new List<string>();
      // Reward containers are granted only from the server reply. Older reward components are
      // granted locally at once, and only when the step has no containers.
      if (containers.Count == 0)
      {
        List<Reward> sortedRewards = Reward.GetSortedRewards(s);
        foreach (Reward sortedreward in sortedRewards)
        {
          sortedreward.GiveReward(OnboardingManager.rewardCategory, false, true);
          rewards.Add(sortedreward.Id);
        }

        var feederRewards = s.GetComponents<FeederCardReward>();
        foreach (var feederReward in feederRewards)
        {
          feederReward.GiveReward(OnboardingManager.rewardCategory);
        }

        var materialRewards = s.GetComponents<CraftingMaterialReward>();
        foreach (var materialReward in materialRewards)
        {
          materialReward.GiveReward(OnboardingManager.rewardCategory);
        }
      }

      CommandManager.Command cmd = new CommandManager.Command();
      cmd.cmd = "complete_onboarding_step";
      cmd.args.Add("onboarding_step", s.Id);
      cmd.args.Add("rewards", rewards);
      cmd.args.Add("reward_containers", containers);

      CommandManager.Packet packet = new CommandManager.Packet();
      packet.commands.Add(cmd);
      // Expects an array whose first entry holds "resp" with "addedcards" and
      // "completeonboardingrewardcontainers". If either is missing, this throws.
      packet.validate = response =>
      {
        var resp = response as Newtonsoft.Json.Linq.JArray;
        var ret = resp[0]["resp"] as Newtonsoft.Json.Linq.JObject;

        var addedcardsArray = ret["addedcards"] as Newtonsoft.Json.Linq.JArray;
        var addedCards = new List<Card.CardPersistence>();
        foreach (var token in addedcardsArray)
        {
          addedCards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(token)));
        }

        var rewardContainers = JsonConvert.DeserializeObject<List<string>>(ret["completeonboardingrewardcontainers"].ToString());
        var onDemandCardsToWaitFor = new List<OnDemandCard>();
        foreach (string id in rewardContainers)
        {
          var container = SingletonConfig<ConfigResourceManager>.Instance.GetResource<RewardContainer>(id);
          if (container == null)
          {
            Debug.LogError("Reward container with id: " + id + " not found");
            continue;
          }

          // Containers whose card is not yet loaded are granted after loading. The callback waits
          // for all of them.
          if (container.IsOnDemandCard() && !container.onDemandCard.IsLoaded)
          {
            StartCoroutine(RewardOnDemandCard(container, addedCards));
            onDemandCardsToWaitFor.Add(container.onDemandCard);
          }
          else
          {
            container.GiveReward(OnboardingManager.rewardCategory, false, addedCards);
          }
        }

        Debug.Log("Server response: " + response);

        // Call action when the cards have been loaded, otherwise instantly
        if (onDemandCardsToWaitFor.Count > 0)
        {
          StartCoroutine(WaitUntilAllCardsLoaded(onDemandCardsToWaitFor, action));
        }
        else if (action != null)
        {
          action();
        }

        return true;
      };

      Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    private System.Collections.IEnumerator RewardOnDemandCard(RewardContainer reward, List<Card.CardPersistence> added_cards)
    {
      // Waits for the card load before granting, since GiveReward needs the loaded card.
      yield return reward.onDemandCard.Load(this);
      reward.GiveReward(OnboardingManager.rewardCategory, false, added_cards);
    }

    /// <summary>
    /// The overlay stays up until every card in the list has loaded. The action then runs once.
    /// </summary>
    private System.Collections.IEnumerator WaitUntilAllCardsLoaded(List<OnDemandCard> cards, System.Action action)
    {
      Singleton<ConnectingUI>.Instance.Push();

      foreach (var card in cards)
      {
        while (!card.IsLoaded)
        {
          yield return new WaitForEndOfFrame();
        }
      }

      Singleton<ConnectingUI>.Instance.Pop();

      if (action != null)
      {
        action();
      }
    }

    /// <summary>
    /// Returns true if the string with the given key exist in the table of strings.
    /// </summary>
    public bool HasString(string key)
    {
      return activeStrings.ContainsKey(key);
    }

    /// <summary>
    /// Returns the string identified by the key.
    /// </summary>
    public OnboardingString GetString(string key)
    {
      if (activeStrings.ContainsKey(key))
      {
        return activeStrings[key];
      }

      return null;
    }

    /// <summary>
    /// Adds a new string.
    /// </summary>
    public void AddString(string key, OnboardingString str)
    {
      // Throws if the key already exists. A step that overrides a string must remove it first.
      activeStrings.Add(key, str);
    }

    /// <summary>
    /// Removes a string. 
    /// </summary>
    public void RemoveString(string key)
    {
      if (activeStrings.ContainsKey(key))
      {
        activeStrings.Remove(key);
      }
    }

    /// <summary>
    /// This is the list of active onboarding steps.
    /// </summary>
    private List<OnboardingStep> activeSteps;

    /// <summary>
    /// Returns the list of steps.
    /// </summary>
    public List<T> GetSteps<T>() where T : OnboardingStep
    {
      List<T> ret = new List<T>();
      if (activeSteps == null)
      {
        return ret;
      }

      for (int i = 0; i < activeSteps.Count; i++)
      {
        T step = activeSteps[i] as T;
        if (step != null)
        {
          ret.Add(step);
        }
      }

      return ret;
    }

    /// <summary>
    /// Returns the active step with the given type, if one exists.
    /// </summary>
    public T GetStep<T>() where T : OnboardingStep
    {
      if (activeSteps == null)
      {
        return null;
      }

      for (int i = 0; i < activeSteps.Count; i++)
      {
        T step = activeSteps[i] as T;
        if (step != null)
        {
          return step;
        }
      }

      return null;
    }

    /// <summary>
    /// Get an object for the given step.
    /// </summary>
    public Object GetStep(System.Type t)
    {
      if (activeSteps == null)
      {
        return null;
      }

      for (int i = 0; i < activeSteps.Count; i++)
      {
        OnboardingStep step = activeSteps[i];
        if (step == null)
        {
          continue;
        }

        System.Type[] interfaces = step.GetType().GetInterfaces();
        foreach (var interf in interfaces)
        {
          if (interf == t)
          {
            return step;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Send event to the active steps in the list. Returns true if an active step handled the event.
    /// </summary>
    public bool SendEvent(string e)
    {
      bool ret = false;
      for (int i = 0; i < activeSteps.Count; i++)
      {
        OnboardingStep step = activeSteps[i];
        if (step != null && step.gameObject != null && step.gameObject.activeSelf)
        {
          // The short-circuit OR stops delivery once one step returns true, so later steps do not
          // get the event. Use SendEventToAll for broadcasting.
          ret = ret || step.SendEvent(e);
        }
      }

      return ret;
    }

    /// <summary>
    /// Send event to all steps.
    /// </summary>
    public void SendEventToAll(string e)
    {
      for (int i = 0; i < activeSteps.Count; i++)
      {
        OnboardingStep step = activeSteps[i];
        if (step != null && step.gameObject != null && step.gameObject.activeSelf)
        {
          step.SendEvent(e);
        }
      }
    }

    /// <summary>
    /// Returns true if no step requires to complete the given event.
    /// </summary>
    public bool HasCompleted(string e)
    {
      // Count is cached, so it relies on no step being added during the loop.
      for (int i = 0, count = activeSteps.Count; i < count; i++)
      {
        OnboardingStep step = activeSteps[i];
        if (step)
        {
          if (step.NeedsToComplete(e))
          {
            return false;
          }
        }
      }

      return true;
    }

    public bool IsMapLocationLocked(FrontEnd.MapLocation l)
    {
      for (int i = 0; i < activeSteps.Count; i++)
      {
        OnboardingStep step = activeSteps[i];
        if (step != null && step.gameObject != null && step.gameObject.activeSelf)
        {
          IDisableMapItems disableItems = step as IDisableMapItems;
          if (disableItems != null && disableItems.IsDisabled(l))
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Update
    /// </summary>
    private void Update()
    {
      if (activeSteps != null)
      {
        // Runs backwards so RemoveAt does not skip entries. Unity treats destroyed steps as null
        // here.
        for (int i = activeSteps.Count - 1; i >= 0; i--)
        {
          if (activeSteps[i] == null)
          {
            activeSteps.RemoveAt(i);
          }
        }
      }
    }

    /// <summary>
    /// Checks for an in-progress message ui
    /// </summary>
    public bool IsShowingOnboardingMessage()
    {
      for (int i = 0; i < transform.childCount; i++)
      {
        Transform child = transform.GetChild(i);
        if (child.gameObject.activeSelf)
        {
          var step = child.GetComponent<OnboardingStep>();
          if (step && step.IsShowingOnboardingMessage())
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Returns a pooled UI Object. If it doesn't exist yet, it will be created.
    /// This is useful if you want to create UI for onboarding steps that need to get reused.
    /// Usually, you would just instantiate this and reuse it later, but when onboarding components are
    /// destroyed, we want to make sure their UI gets destroyed too.
    /// </summary>
    public GameObject GetPooledUI(GameObject prefab)
    {
      // Pooled by prefab name, so two prefabs with the same name share one instance.
      if (PooledUIObjects.ContainsKey(prefab.name) && PooledUIObjects[prefab.name] != null)
      {
        GameObject o = PooledUIObjects[prefab.name];
        o.SetActive(true);
        return o;
      }

      GameObject ret = GameObject.Instantiate(prefab);
      ret.transform.SetParent(transform, false);
      PooledUIObjects[prefab.name] = ret;
      // Kept across scene loads so the pooled instance survives.
      DontDestroyOnLoad(ret);

      return ret;
    }

    /// <summary>
    /// Used to recycle pooled UI instances. This just puts it into the GameObject hierarchy, and set it to inactive.
    /// </summary>
    public void ReturnPooledUI(GameObject instance)
    {
      instance.transform.SetParent(transform, false);
      instance.SetActive(false);
    }

    public bool IsStepActive(OnboardingStep step)
    {
      // Matches by Id, so it also finds a different instance of the same step.
      return activeSteps.FindIndex(x => x.Id == step.Id) > -1;
    }
  }
}
