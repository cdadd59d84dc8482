/*
 * Keeps the client-side state of the bounty feature and handles the server requests for it. Awake
 * creates empty collections and gives two tick callbacks to a RealtimeManager: one advances a
 * local server clock, the other counts down to the next batch of bounties. Every cooldown and
 * remaining-time calculation measures against that clock. Bounty definitions are cloned from
 * config resources on first request and kept as children of this object. The collect, refresh and
 * bonus-video actions each queue a command packet on CommandManager, and their validate callbacks
 * apply the server's reply to player data, rewards, quests and BountiesUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

public class BountyManager : SingletonConfig<BountyManager>
{
    [JsonProperty(PropertyName = "fameLevelRequired")]
    public int FameLevelRequired;

    [JsonProperty(PropertyName = "bountyOnboardingArchetype")]
    [JsonConverter(typeof(ConfigResourceConverter))]
    public Archetype BountyOnboardingArchetype;

    /// <summary>
    /// Set on every tick by UpdateRemainingDuration and cleared by Update only after BountiesUI has
    /// been told. While the UI is closed the flag stays set, so the UI's timer is refreshed on the
    /// first frame it is open.
    /// </summary>
    private bool NewBountiesTimerIsDirty;

    public bool IsUnlocked()
    {
        return false;
    }

    /// <summary>
    /// Seconds until the next batch of bounties. UpdateRemainingDuration counts it down and does
    /// not clamp it, so it can go below zero.
    /// </summary>
    public long TimeUntilNewBounties { get; private set; }

    public List<Bounty> AvailableBounties { get; private set; }

    public List<Bounty.ActiveBountyData> ActiveBounties { get; private set; }

    public List<Bounty.BountyArchetypeCooldown> BountyArchetypeCooldowns { get; private set; }

    public HashSet<string> BountyIdsWithBonusVideoWatched { get; private set; }

    /// <summary>
    /// Local estimate of server time in seconds. It starts at 0 in Awake and is advanced by the
    /// tick callback, and cooldown and bounty end times are compared against it.
    /// </summary>
    public long ServerTimeSeconds { get; private set; }

    public bool HasAnyCompletedBounties { get; private set; }

    /// <summary>
    /// Ids of archetypes currently away on a bounty. Membership alone makes IsArchetypeAvailable
    /// return false, whatever the archetype's cooldown.
    /// </summary>
    public HashSet<string> UnavailableArchetypes { get; private set; }

    /// <summary>
    /// True when either list has entries; a null list counts as empty.
    /// </summary>
    public bool HasAnyBountiesToShow
    {
        get
        {
            return (AvailableBounties != null && AvailableBounties.Count > 0)
                || (ActiveBounties != null && ActiveBounties.Count > 0);
        }
    }

    protected override void Awake()
    {
        base.Awake();

        ServerTimeSeconds = 0;
        TimeUntilNewBounties = 0;

        AvailableBounties = new List<Bounty>();
        ActiveBounties = new List<Bounty.ActiveBountyData>();
        BountyArchetypeCooldowns = new List<Bounty.BountyArchetypeCooldown>();
        UnavailableArchetypes = new HashSet<string>();
        BountyIdsWithBonusVideoWatched = new HashSet<string>();

        // The component is added at runtime and given both callbacks, so the bounty countdown and
        // the local clock are driven by the same component.
        var realtimeManager = gameObject.AddComponent<RealtimeManager>();
        realtimeManager.Add(UpdateRemainingDuration);
        realtimeManager.Add(IncrementServerTimeSeconds);
    }

    private void IncrementServerTimeSeconds(int seconds)
    {
        ServerTimeSeconds += seconds;
    }

    /// <summary>
    /// Destroys the Bounty clones that GetBounty parents under this object, so a later lookup
    /// instantiates a fresh copy from config.
    /// </summary>
    private void ClearBountyCache()
    {
        Bounty[] bounties = this.GetComponentsInChildren<Bounty>();

        foreach (Bounty bounty in bounties)
        {
            GameObject.Destroy(bounty.gameObject);
        }
    }

    /// <summary>
    /// Searches the child clones first. Only when none has the id does it instantiate the config
    /// resource and parent it here, so later lookups reuse that clone. Returns null when no
    /// resource has the id.
    /// </summary>
    public Bounty GetBounty(string bountyId)
    {
        var bounty = this.gameObject.GetComponentsInChildren<Bounty>().FirstOrDefault(x => x.Id == bountyId);

        if (bounty == null)
        {
            var original = ConfigResourceManager.Instance.GetResource<Bounty>(bountyId);

            if (original)
            {
                bounty = GameObject.Instantiate(original);

                if (bounty)
                {
                    bounty.gameObject.transform.SetParent(this.gameObject.transform);
                }
            }
        }

        return bounty;
    }

    public void Update()
    {
        if (NewBountiesTimerIsDirty && BountiesUI.Instance && BountiesUI.Instance.IsOpen)
        {
            BountiesUI.Instance.UpdateRemainingDuration();
            NewBountiesTimerIsDirty = false;
        }
    }

    #region Archetype Cooldown

    /// <summary>
    /// The remaining cooldown in seconds is truncated to int for the TimeSpan. The localised
    /// template receives the archetype's localised name as {0} and the span as {1}.
    /// </summary>
    public string GetArchetypeCooldownString(Archetype archetype)
    {
        System.TimeSpan timeSpan = new System.TimeSpan(0,0,(int)GetArchetypeCooldown(archetype));

        return string.Format("DAILY_LOGIN_BOUNTIES_HERO_TIRED".Localise(), archetype.archetypeName.Localise(), timeSpan);
    }

    /// <summary>
    /// True only when the archetype's id is in UnavailableArchetypes; a null or empty set gives
    /// false.
    /// </summary>
    public bool IsArchetypeOnBounty(Archetype archetype)
    {
        if (UnavailableArchetypes != null && UnavailableArchetypes.Count > 0)
        {
            return UnavailableArchetypes.Any(x => x == archetype.Id);
        }

        return false;
    }

    /// <summary>
    /// An archetype is available when it is not on a bounty and its remaining cooldown is zero or
    /// negative. With no cooldown records at all it counts as available.
    /// </summary>
    public bool IsArchetypeAvailable(Archetype archetype)
    {
        if (UnavailableArchetypes != null && UnavailableArchetypes.Count > 0)
        {
            if (UnavailableArchetypes.Contains(archetype.Id))
            {
                return false;
            }
        }

        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            return GetArchetypeCooldown(archetype) <= 0;
        }

        return true;
    }

    /// <summary>
    /// Remaining cooldown is start plus duration minus ServerTimeSeconds, and it is not clamped.
    /// For example, start 1000, duration 600 and server time 1900 give -300. An archetype without a
    /// record gives 0.
    /// </summary>
    public long GetArchetypeCooldown(Archetype archetype)
    {
        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            Bounty.BountyArchetypeCooldown cooldown = BountyArchetypeCooldowns.FirstOrDefault(x => x.archetypeId == archetype.Id);

            if (cooldown != null)
            {
                var cooldownEnd = cooldown.cooldownStartTime + cooldown.cooldownDuration;
                var cooldownRemaining = cooldownEnd - ServerTimeSeconds;
                return cooldownRemaining;
            }
        }

        return 0;
    }

    /// <summary>
    /// Fraction of the cooldown still left, from 1 at its start down to 0. For example, start 1000,
    /// duration 600 and server time 1300 give 300 / 600 = 0.5. An elapsed cooldown or a missing
    /// record gives 0.
    /// </summary>
    public float GetArchetypeCooldownPercent(Archetype archetype)
    {
        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            Bounty.BountyArchetypeCooldown cooldown = BountyArchetypeCooldowns.FirstOrDefault(x => x.archetypeId == archetype.Id);

            if (cooldown != null)
            {
                var cooldownEnd = cooldown.cooldownStartTime + cooldown.cooldownDuration;
                var cooldownRemaining = cooldownEnd - ServerTimeSeconds;

                if (cooldownRemaining <= 0)
                {
                    return 0;
                }
                else
                {
                    return ((float)cooldownRemaining / (float)cooldown.cooldownDuration);
                }
            }
        }

        return 0f;
    }

    #endregion

    #region Bounty Parameters

    /// <summary>
    /// Counts how many of the bounty's elements the heroes cover, and multiplies that count by an
    /// equal share of BountyLoot's maximum bonus for each required hero.
    /// </summary>
    public int GetPercentageBoostForHeroElements(List<Card.ECardElement> elements, List<Archetype> archetypes, int numberOfHeroesRequired)
    {
        // A copy, so matched elements can be removed without changing the caller's list and no
        // element is matched twice.
        var weaknesses = new List<Card.ECardElement>(elements);

        var bountyPercentage = SingletonConfig<BountyLoot>.Instance.MaximumBonusLootPercentage / numberOfHeroesRequired;
        
        foreach (var archetype in archetypes)
        {
            var index = 0;

            var found = false;

            // Only the archetype's first element is used. The element that
            // Combatant.GetElementBeatenBy returns for it is searched for among the elements not
            // yet matched.
            var weakness = Combatant.GetElementBeatenBy(archetype.elements[0]);

            for (index = 0; index < weaknesses.Count; ++index)
            {
                if (weaknesses[index] == weakness)
                {
                    found = true;
                    break;
                }
            }

            // Only the first match is removed, so an element listed twice needs two archetypes to
            // count twice.
            if (found && index < weaknesses.Count)
            {
                weaknesses.RemoveAt(index);
            }
        }

        // Example: a maximum of 30 shared by 3 heroes gives 10 per element. With three elements of
        // which two were matched, one is left, so 3 - 1 = 2 and the result is 20.
        var bountyElements = elements.Count - weaknesses.Count;

        return (int)(bountyPercentage * bountyElements);
    }

    public int GetPercentageBoostForHeroLevel(int level)
    {
        var maxPlayerLevel = Singleton<Session>.Instance.Player.fameLevelCap;

        // With a fame level cap of 30, a level of 75 is clamped to 60 and a level of 0 to 1.
        level = Mathf.Clamp(level, 1, maxPlayerLevel * 2);

        if (SingletonConfig<BountyLoot>.Instance)
        {
            // Ranges are inclusive at both ends and the first range containing the level wins, so
            // overlapping ranges resolve by list order. The method returns 0 when no range matches
            // or no BountyLoot instance exists.
            foreach (var bonusLootPercentageRange in SingletonConfig<BountyLoot>.Instance.BonusLootPercentageRanges)
            {
                if (level <= bonusLootPercentageRange.maximumLevel
                    && level >= bonusLootPercentageRange.minimumLevel)
                {
                    return bonusLootPercentageRange.bonusLootPercentage;
                }
            }
        }

        return 0;
    }

    #endregion

    #region User Interaction

    public void Pull(Action onPulled = null)
    {
    }

    /// <summary>
    /// Tells the server that the bonus video was watched for the bounty BountiesUI currently names.
    /// The reply is not inspected: the validate callback marks that id as watched and adds the
    /// bonus percentage in the UI.
    /// </summary>
    public void WatchIncentivisedVideo(Action onWatched = null)
    {
        // The connecting overlay is shown only when a callback is given, and the validate callback
        // pops it under the same condition, so pushes and pops stay paired.
        if (onWatched != null)
        {
            ConnectingUI.Instance.Push();
        }

        CommandManager.Command request = new CommandManager.Command()
        {
            cmd = "watch_incentivised_video",
            args =
            {
                { "bountyId", BountiesUI.Instance.BonusLootVideoBountyId }
            }
        };

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(request);
        packet.validate = (object response) =>
        {
            BountyIdsWithBonusVideoWatched.Add(BountiesUI.Instance.BonusLootVideoBountyId);

            BountiesUI.Instance.AddBonusVideoPercentage();

            if (onWatched != null)
            {
                ConnectingUI.Instance.Pop();

                onWatched();
            }

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    public void CollectBounty(string bountyId)
    {
        // Unlike the other requests, the overlay is always pushed here; it is popped first thing
        // in the validate callback.
        ConnectingUI.Instance.Push();

        CommandManager.Packet  packet = new CommandManager.Packet();

        CommandManager.Command request = new CommandManager.Command()
        {
            cmd = "complete_bounty",
            args =
            {
               { "bountyId", bountyId },
            }
        };

        packet.commands.Add(request);

        packet.validate = (object response) =>
        {
            ConnectingUI.Instance.Pop();

            Debug.Log("Server response: " + response);

            SingletonConfig<Onboarding.OnboardingManager>.Instance.SendEventToAll("CollectBounty");

            // The reply is expected to be an array whose first element holds the payload under
            // "resp".
            var jsonArray = response as Newtonsoft.Json.Linq.JArray;
            var responseJSON = jsonArray[0]["resp"] as Newtonsoft.Json.Linq.JObject;

            Singleton<NotificationManager>.Instance.RemoveLocalNotification(bountyId);

            var guaranteedRewardContainerId = (string)responseJSON["guaranteedRewardContainerId"];
            var bonusRewardContainerId = (string)responseJSON["bonusRewardContainerId"];
            var isBonusRandom = (bool)responseJSON["isBonusRandom"];
            var bonusRandomRewardId = (string)responseJSON["bonusRandomRewardId"];

            var cardsGivenArray = responseJSON["cardsGiven"] as Newtonsoft.Json.Linq.JArray;

            var cardsGiven = new List<Card.CardPersistence>();

            // Each card token is serialized to JSON text and deserialized again to turn it into a
            // CardPersistence. This list is passed on only to card-type containers.
            foreach (var cardToken in cardsGivenArray)
            {
                cardsGiven.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(cardToken)));
            }

            var bonusRewards = new List<RewardContainer>();
            var guaranteedRewards = new List<RewardContainer>();
            var randomBonusRewards = new List<RewardContainer>();

            var cleanupRewards = new List<MonoBehaviour>();

            if (guaranteedRewardContainerId != null
                && guaranteedRewardContainerId.Length > 0)
            {
                var reward = ConfigResourceManager.Instance.GetResource<RewardContainer>(guaranteedRewardContainerId);
                guaranteedRewards.Add(reward);
            }

            if (bonusRewardContainerId != null
                && bonusRewardContainerId.Length > 0)
            {
                var reward = ConfigResourceManager.Instance.GetResource<RewardContainer>(bonusRewardContainerId);

                // A fixed bonus container is granted as it is. Otherwise the id the server chose,
                // bonusRandomRewardId, is wrapped in a temporary container built on this object.
                if (!reward.IsRandomRewardSet() && !isBonusRandom)
                {
                    bonusRewards.Add(reward);
                }
                else
                {
                    var type = reward.randomRewardSet.RewardSet;

                    // Temporary components go into cleanupRewards and are destroyed after the
                    // rewards have been given and shown.
                    var realRewardContainer = gameObject.AddComponent<RewardContainer>();
                    cleanupRewards.Add(realRewardContainer);

                    switch (type)
                    {
                        case RandomRewardSet.RewardSetType.EvolutionMaterial:
                        case RandomRewardSet.RewardSetType.HeroCrystal:
                        case RandomRewardSet.RewardSetType.HeroRune:

                            var innerReward = gameObject.AddComponent<Reward>();
                            cleanupRewards.Add(innerReward);

                            innerReward.rewardType = Reward.RewardType.CraftingMaterial;
                            innerReward.craftingMaterial = ConfigResourceManager.Instance.GetResource<CraftingMaterial>(bonusRandomRewardId);
                            // The inner reward takes the set's quantity as its amount offset,
                            // while the container keeps the configured container quantity.
                            innerReward.baseAmountOffset = reward.randomRewardSet.Quantity;
                            realRewardContainer.type = RewardContainerType.Reward;
                            realRewardContainer.basicReward = innerReward;
                            realRewardContainer.quantity = reward.quantity;
                            break;
                        case RandomRewardSet.RewardSetType.BoosterCard:

                            var feederCard = ConfigResourceManager.Instance.GetResource<FeederCard>(bonusRandomRewardId);

                            realRewardContainer.type = RewardContainerType.FeederCard;
                            realRewardContainer.feederCard = feederCard;
                            // Here both quantities multiply, so a set quantity of 3 in a container
                            // of quantity 2 gives 6 feeder cards.
                            realRewardContainer.quantity = reward.randomRewardSet.Quantity * reward.quantity;
                            break;
                        case RandomRewardSet.RewardSetType.BattleCard:
                            // We don't support this type of reward with Bounties currently
                            break;
                    }

                    // A BattleCard set still adds the temporary container, with its type and
                    // contents left at their defaults.
                    bonusRewards.Add(realRewardContainer);
                }
            }

            if (bonusRewards.Count > 0)
            {
                foreach (var reward in bonusRewards)
                {
                    // Containers that are still flagged as random reward sets are not given.
                    if (!reward.IsRandomRewardSet())
                    {
                        reward.GiveReward("bounties_bonus",
                            false,
                            reward.IsCard() ? cardsGiven : null);
                    }
                }
            }

            if (guaranteedRewards.Count > 0)
            {
                foreach (var reward in guaranteedRewards)
                {
                    if (!reward.IsRandomRewardSet())
                    {
                        reward.GiveReward("bounties",
                            false,
                            reward.IsCard() ? cardsGiven : null);
                    }
                }

                // The reward screen appears only when there is a guaranteed reward; bonus rewards
                // on their own are given but not shown.
                BountiesUI.Instance.ShowRewards(guaranteedRewards, bonusRewards);
            }

            // Destroyed only after ShowRewards has been called with these containers.
            cleanupRewards.ForEach(x => { GameObject.Destroy(x); });

            Analytics.OnCompleteBounty(bountyId);

            var archetypes = new List<Archetype>();

            // Collects the player's archetypes assigned to this bounty in ActiveBounties. Ids with
            // no matching player archetype are skipped.
            foreach (Bounty.ActiveBountyData activeBountyData in ActiveBounties)
            {
                if (activeBountyData.bountyId == bountyId)
                {
                    foreach (var archetypeId in activeBountyData.archetypeIds)
                    {
                        Archetype archetype = Singleton<Session>.Instance.Player.Archetypes.Find(x => (x.Id == archetypeId));

                        if (archetype)
                        {
                            archetypes.Add(archetype);
                        }
                    }
                }
            }

            QuestManager.Instance.OnBountyCompleted(bountyId, archetypes);

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Requests a new set of bounties. When the server reports success as false, the validate
    /// callback returns false and nothing changes locally.
    /// </summary>
    public void RefreshBounties(Action onRefreshed = null)
    {
        if (onRefreshed != null)
        {
            ConnectingUI.Instance.Push();
        }

        CommandManager.Packet packet = new CommandManager.Packet();

        CommandManager.Command request = new CommandManager.Command()
        {
            cmd = "refresh_bounties"
        };

        packet.commands.Add(request);

        packet.validate = (object response) =>
        {
            Debug.Log("Server response: " + response);

            var jsonArray = response as Newtonsoft.Json.Linq.JArray;
            var responseJSON = jsonArray[0]["resp"] as Newtonsoft.Json.Linq.JObject;

            if ((bool)responseJSON["success"] == false)
            {
                if (onRefreshed != null)
                {
                    ConnectingUI.Instance.Pop();
                }

                return false;
            }

            // The server states the gem cost, and the local gem totals are adjusted by that amount
            // rather than recomputed.
            var gemsDeducted = (int)responseJSON["gemsDeducted"];

            Singleton<Session>.Instance.Player.Gems -= gemsDeducted;
            Singleton<Session>.Instance.Player.TotalGemsSpent += gemsDeducted;

            if (onRefreshed != null)
            {
                ConnectingUI.Instance.Pop();
            }

            // The UI is cleared before ShowUI so that it is rebuilt from scratch.
            BountiesUI.Instance.ClearUI();
            BountiesUI.Instance.ShowUI();

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    #endregion

    /// <summary>
    /// Remaining time is start plus the bounty's duration minus ServerTimeSeconds, clamped at 0.
    /// For example, start 5000, duration 3600 and server time 8000 give 600. Returns false and -1
    /// when no bounty has the id. The lookup may instantiate and cache the bounty through
    /// GetBounty.
    /// </summary>
    public bool TryCalculateRemainingTime(string bountyId, long startTime, out long remainingTime)
    {
        Bounty bounty = GetBounty(bountyId);

        if (bounty)
        {
            var end = startTime + bounty.Duration.TimeInSeconds;

            remainingTime = end - ServerTimeSeconds;

            remainingTime = remainingTime <= 0 ? 0 : remainingTime;

            return true;
        }

        remainingTime = -1;

        return false;
    }

    public void UpdateRemainingDuration(int elapsedSeconds)
    {
        NewBountiesTimerIsDirty = true;

        TimeUntilNewBounties -= elapsedSeconds;

        // TimeUntilNewBounties + elapsedSeconds is the value before this tick, so the UI is
        // rebuilt only on the tick that crosses from positive to zero or below. For example, 3
        // with 5 seconds elapsed becomes -2 and triggers a rebuild; the next tick, starting from
        // -2, does not.
        if ((TimeUntilNewBounties + elapsedSeconds) > 0
            && TimeUntilNewBounties <= 0
            && BountiesUI.Instance
            && BountiesUI.Instance.IsOpen)
        {
            BountiesUI.Instance.ClearUI();
            BountiesUI.Instance.ShowUI();
        }
    }

    /// <summary>
    /// The checks run in order: a locked feature gives no alert, an unfinished bounty onboarding
    /// step always gives one, and after that available bounties or any completed bounty do.
    /// </summary>
    public bool ShouldShowAlert()
    {
        if (!IsUnlocked())
            return false;

        if (!Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(SingletonConfig<BountyLoot>.Instance.BountyOnboardingStep))
            return true;

        if (AvailableBounties != null && AvailableBounties.Count > 0)
        {
            return true;
        }

        if (HasAnyCompletedBounties)
        {
            return true;
        }

        return false;
    }
}
