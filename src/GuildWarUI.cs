/*
 * Runs a tabbed guild war screen whose state machine decides which panels show, using state names
 * such as Inactive, Battlelog, Guild, Leaderboard and Rewards. Start pairs each panel and button
 * with a visibility rule in an ActivationController and wires click handlers. Update re-checks
 * those rules every frame, refreshes the countdown texts, advances loading of guild crest sprites
 * and builds the battle log once that loading is done. OnStateMachineStateChange handles tab
 * switches: leaving Inactive starts a new crest load and clears AlreadySet, and returning to
 * Inactive unloads the crests. SetupBattlelog fills the two-guild header, then SetupLog rebuilds
 * the sorted, scrollable log of battles, results, key info and hero requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class GuildWarUI : Singleton<GuildWarUI>
{
    public GameObject ui;
    /// <summary>
    /// UpdateTabs gives all four tab images the inactive sprite, then gives the tab matching the
    /// current state the active sprite.
    /// </summary>
    public Sprite activeTabImage;
    public Sprite inactiveTabImage;

    public Image battleTab;
    public Image guildTab;
    public Image leaderboardTab;
    public Image rewardsTab;

    public TMPro.TextMeshProUGUI BattleKeysText;
    public Button purchaseMoreKeysButton;
    public TMPro.TextMeshProUGUI endOfEventCountdown;
    public GameObject battlelogElements;
    public GameObject guildsInfo;
    public Scrollbar battlelogScrollbar;
    public Text guild1Name;
    public Text guild2Name;
    public TMPro.TextMeshProUGUI guild1Score;
    public TMPro.TextMeshProUGUI guild2Score;
    public GuildCrest guild1Crest;
    public GuildCrest guild2Crest;
    /// <summary>
    /// SetupBattlelog picks from these three colours by comparing the two guild scores.
    /// </summary>
    public Color winningColor;
    public Color losingColor;
    public Color drawColor;
    public Button requestHeroButton;
    public GameObject helpCardPosition;
    public Button warBoxButton;
    public Button guildChatButton;

    public TMPro.TextMeshProUGUI currentTimerText;
    public TMPro.TextMeshProUGUI bragObjectiveText;

    public Button attackButton;
    public GameObject battleUIPrefab;
    /// <summary>
    /// Awake clears this. SetupCurrentlyOnWar creates it from battleUIPrefab, and replaces it once
    /// it reports itself inactive.
    /// </summary>
    public GuildDuelUI battleUI { get; set; }

    public GameObject logMessagePrefab;
    public GameObject endBattleMessagePrefab;
    public GameObject myGuildMessagePrefab;
    public GameObject opponentMessagePrefab;
    /// <summary>
    /// Used as the log's scroll content. Every child must carry a GuildWarBattleInfoUI, because
    /// UpdateLogElementsVisibility calls ActivateUI or DeactivateUI on each one without a null
    /// check.
    /// </summary>
    public Transform logHistoryItems;
    /// <summary>
    /// Its height sets the visible window for culling log rows and for the scroll-to-bottom offset.
    /// </summary>
    public RectTransform logHistoryViewport;

    public GameObject guildStandingElements;
    public GuildWarGuildStanding guildStanding;

    public Button rewardsButton;

    public GameObject leaderboardElements;
    public GuildWarLeaderboard leaderboard;

    public GameObject rewardsElements;
    public TMPro.TextMeshProUGUI currentRewardText;
    public Button guildStandingButton;

    public Button archetypeDonationUI;
    public GameObject archetypeDonationPrefab;
    /// <summary>
    /// Parent for the archetype entries that DonateArchetype creates; CloseArchetypeDonationUI
    /// destroys them.
    /// </summary>
    public HorizontalLayoutGroup archetypeDonationList;

    [SerializeField]
    GameObject eventPopUpPrefab;
    public GameObject EventPopUpPrefab
    {
        get
        {
            return eventPopUpPrefab;
        }
    }

    [SerializeField]
    GameObject rewardsUIPrefab;
    public GameObject RewardsUIPrefab
    {
        get
        {
            return rewardsUIPrefab;
        }
    }

    [SerializeField]
    GameObject rewardWheelUIPrefab;
    public GameObject RewardWheelUIPrefab
    {
        get
        {
            return rewardWheelUIPrefab;
        }
    }

    [HideInInspector]
    public StateMachine SM;
    [SerializeField]
    GameObject battleKeysPopupPrefab;
    public TMPro.TextMeshProUGUI onlineText;
    /// <summary>
    /// Holds GameObject and predicate pairs; each activation.Update call re-evaluates every
    /// predicate.
    /// </summary>
    ActivationController activation = new ActivationController();
    /// <summary>
    /// Set to a new loader when the screen leaves Inactive. Update advances it until HasLoaded and
    /// then sets it to null. A null value means no load is pending.
    /// </summary>
    private OnDemandReferenceLoader onDemandReferenceLoader;

    /// <summary>
    /// Cleared each time the screen leaves Inactive. SetupBattlelog sets it to true only when the
    /// crests have loaded. The root ui stays hidden until it is true, and Update retries the battle
    /// log setup every frame while it is false.
    /// </summary>
    private bool AlreadySet;

    /// <summary>
    /// battleUI is cleared before base.Awake runs. SM must exist on this GameObject, because Start,
    /// Update and the state-change handler read it without null checks.
    /// </summary>
    protected override void Awake()
    {
        battleUI = null;
        base.Awake();
        SM = GetComponent<StateMachine>();
    }

    void Start()
    {
        // The root panel shows only when all of these hold: the screen is not Inactive, the battle
        // log is set up, the shop is not in ShopOpen, and hero management is not open. A missing
        // ShopUI or HeroManagementUI counts as closed.
        activation.Add(ui, () => { return SM.CurrentState != "Inactive" && AlreadySet && ((Singleton<ShopUI>.Instance == null || SingletonConfig<Shop>.Instance.SM.CurrentState != "ShopOpen")) && ((Singleton<HeroManagementUI>.Instance == null || Singleton<HeroManagementUI>.Instance.IsOpen() == false)); });
        activation.Add(battlelogElements, () => { return SM.CurrentState == "Battlelog";  });
        // The attack and request-hero buttons appear only on the Battlelog tab while a war is
        // running. Outside war time they are hidden, including during cooldown.
        activation.Add(attackButton.gameObject, () => { return SM.CurrentState == "Battlelog" && SingletonConfig<GuildWarController>.Instance.IsWarTime(); });
        activation.Add(requestHeroButton.gameObject, () => { return SM.CurrentState == "Battlelog" && SingletonConfig<GuildWarController>.Instance.IsWarTime(); });
        // The two-guild header also needs an active event and a current war. Without a current war
        // it hides even on the Battlelog tab.
        activation.Add(guildsInfo, () => { return SM.CurrentState == "Battlelog" && SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent() && (SingletonConfig<GuildWarController>.Instance.CurrentGuildWar != null); });
        activation.Add(guildStandingElements, () => { return SM.CurrentState == "Guild"; });
        activation.Add(rewardsElements, () => { return SM.CurrentState == "Rewards"; });
        activation.Add(leaderboardElements, () => { return SM.CurrentState == "Leaderboard"; });

        warBoxButton.onClick.RemoveAllListeners();
        warBoxButton.onClick.AddListener(delegate
        {
            OpenGuildWarGachaBox();
        });

        guildChatButton.onClick.RemoveAllListeners();
        // Backs out of this screen through the state machine before opening the guild screen.
        guildChatButton.onClick.AddListener(delegate
        {
            Deactivate();
            SingletonConfig<GuildController>.Instance.ShowUI();
        });

        // The buy-keys button depends only on cooldown, not on the tab, so it is hidden during
        // cooldown whatever the state.
        activation.Add(purchaseMoreKeysButton.gameObject, () => { return !SingletonConfig<GuildWarController>.Instance.IsCooldownTime(); });
        requestHeroButton.onClick.RemoveAllListeners();
        requestHeroButton.onClick.AddListener(delegate
        {
            SingletonConfig<GuildWarController>.Instance.RequestArchetype();
        });
        purchaseMoreKeysButton.onClick.RemoveAllListeners();
        purchaseMoreKeysButton.onClick.AddListener(delegate
        {
            HandleBuyingBattleKeys();
        });
        rewardsButton.onClick.RemoveAllListeners();
        rewardsButton.onClick.AddListener(delegate
        {
            SM.SendEvent("ShowRewards");
        });
        // Any scroll change re-runs the culling pass, so rows that scroll into view are activated
        // and rows that leave are deactivated.
        battlelogScrollbar.onValueChanged.AddListener(delegate (float y)
        {
            UpdateLogElementsVisibility();
        });
    }

    public void OpenGuildWarGachaBox()
    {

    }

    public bool IsActive()
    {
        return SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Sends the "Back" event. Which state follows depends on the state machine's transitions.
    /// </summary>
    public void Deactivate()
    {
        SM.SendEvent("Back");
    }

    /// <summary>
    /// True both when no load was started and when Update has cleared the finished loader.
    /// </summary>
    public bool CrestIconsLoaded()
    {
        return onDemandReferenceLoader == null || onDemandReferenceLoader.HasLoaded;
    }

    /// <summary>
    /// Culls log rows. The formula treats each row's anchoredPosition.y as its centre, measured
    /// downward, and turns its top and bottom edges into distances below the viewport top. Example:
    /// content scrolled to y=0, row at y=-650 with height 100, viewport height 400. The top edge is
    /// then 600, which is more than 400, so the row is deactivated. The same row with content
    /// scrolled to y=300 gives 300 and 400, so it is activated.
    /// </summary>
    public void UpdateLogElementsVisibility()
    {
        RectTransform log_content = logHistoryItems as RectTransform;
        foreach (RectTransform child in logHistoryItems)
        {
            float child_lower_pos = -(child.anchoredPosition.y + (child.rect.height / 2) + log_content.anchoredPosition.y);
            float child_upper_pos = -(child.anchoredPosition.y - (child.rect.height / 2) + log_content.anchoredPosition.y);
            GuildWarBattleInfoUI battle_log = child.GetComponent<GuildWarBattleInfoUI>();
            // A row stays active if any part of it overlaps the range 0 to the viewport height,
            // including a row that only touches an edge.
            if (child_upper_pos >= 0f && child_lower_pos <= logHistoryViewport.rect.height)
            {
                battle_log.ActivateUI();
            } else
            {
                battle_log.DeactivateUI();
            }
        }
    }

    void Update()
    {
        // Visibility is re-checked every frame, because the predicates read war timing that
        // changes without any state event.
        activation.Update();

        if (SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
        {
            // Seconds are truncated to whole seconds, so 59.9 shows as 59. The localised string
            // formats the TimeSpan itself.
            TimeSpan t = new TimeSpan(0, 0, (int)(SingletonConfig<GuildWarController>.Instance.SecondsToEventEnd));
            endOfEventCountdown.text = string.Format(StringExtension.Localise("GW_EVENT_ENDS_IN"), t);

            // Timer text choice: war time shows time left in the war; cooldown on the Battlelog
            // tab shows time to the next war; any other case, including cooldown on other tabs,
            // shows time to the event's end.
            if (SingletonConfig<GuildWarController>.Instance.IsWarTime())
            {
                TimeSpan ts = new TimeSpan(0, 0, (int)(SingletonConfig<GuildWarController>.Instance.SecondsToEndOfWar));
                currentTimerText.text = string.Format(StringExtension.Localise("GUILD_WARS_REMAINING_WAR_DURATION"), ts);
            }
            else if (SingletonConfig<GuildWarController>.Instance.IsCooldownTime() && SM.CurrentState == "Battlelog")
            {
                TimeSpan ts = new TimeSpan(0, 0, (int)(SingletonConfig<GuildWarController>.Instance.SecondsToNextWar));
                currentTimerText.text = string.Format(StringExtension.Localise("GW_NEXT_BATTLE"), ts);
            }
            else
            {
                TimeSpan ts = new TimeSpan(0, 0, (int)(SingletonConfig<GuildWarController>.Instance.SecondsToEventEnd));
                currentTimerText.text = string.Format(StringExtension.Localise("GW_EVENT_ENDS_IN"), ts);
            }

            // The online count is written only when the player has a guild. It shows active
            // members against the total member count.
            if (SingletonConfig<GuildController>.Instance.PlayerGuild != null)
            {
                onlineText.text = string.Format(StringExtension.Localise("GUILD_SOCIAL_PLAYERS_ONLINE"), SingletonConfig<GuildController>.Instance.ActiveMembers, SingletonConfig<GuildController>.Instance.PlayerGuild.members.Count);
            }
        }

        // Once the crest load reports HasLoaded, the loader is dropped and stays null until the
        // next time the screen leaves Inactive.
        if (onDemandReferenceLoader != null && !onDemandReferenceLoader.HasLoaded)
        {
            onDemandReferenceLoader.Update();
        }
        else
        {
            onDemandReferenceLoader = null;
        }

        // Deferred setup. When Battlelog is entered while crests are still loading, the
        // state-change handler skips setup, and this block runs it on the first frame after
        // loading ends. Because the loader is null here, SetupBattlelog sets AlreadySet, so the
        // block runs only once.
        if (SM.CurrentState == "Battlelog" && onDemandReferenceLoader == null && !AlreadySet)
        {
            if (!SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
            {
                Debug.LogError("Trying to access the Battlelog but there isn't an active war event");
                SM.SendEvent("Back");
                return;
            }

            SetupBattlelog();
        }
    }

    /// <summary>
    /// Visibility and tab sprites are refreshed first, so they reflect the new state before any
    /// setup below.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        UpdateTabs();
        // Entering from Inactive queues every crest sprite listed by GuildUI and starts loading
        // them. That leaves the loader non-null, so the Battlelog branch below is skipped in this
        // same call, and Update builds the log when loading finishes.
        if (change.From == "Inactive" && change.To != "Inactive")
        {
            onDemandReferenceLoader = new OnDemandReferenceLoader();
            foreach (OnDemandSprite crest_icon in Singleton<GuildUI>.Instance.crestIcons)
            {
                onDemandReferenceLoader.AddReference(crest_icon, null);
            }
            onDemandReferenceLoader.Load();
            AlreadySet = false;

            BattleKeysText.text = Singleton<Session>.Instance.Player.BattleKeys.ToString();
        }

        // Reached with a null loader only when the crests are already loaded, for example when
        // switching back to Battlelog from another tab.
        if (change.To == "Battlelog" && onDemandReferenceLoader == null)
        {
            if (!SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent())
            {
                Debug.LogError("Trying to access the Battlelog but there isn't an active war event");
                SM.SendEvent("Back");
                return;
            }

            // Only an "Activate" trigger builds the log here. Any other trigger calls the
            // controller's Pull with null and true instead.
            if (change.EventTrigger == "Activate")
            {
                SetupBattlelog();
            }
            else
            {
                SingletonConfig<GuildWarController>.Instance.Pull(null, true);
            }
        }

        if (change.To == "Guild")
        {
            guildStanding.Populate();
        }

        if (change.To == "Leaderboard")
        {
            // Each time the leaderboard tab opens, it turns on the top-prize button and centres on
            // the player's guild.
            leaderboard.TopPrizeButtonActive = true;
            leaderboard.ZoomToMyGuild();
        }

        if (change.To == "Rewards")
        {
            SetupRewards();
        }

        // Crests are unloaded only when leaving a real state. An empty From is excluded, so a
        // first transition into Inactive unloads nothing.
        if (change.To == "Inactive" && change.From != "" && change.From != "Inactive")
        {
            foreach (OnDemandSprite crest_icon in Singleton<GuildUI>.Instance.crestIcons)
            {
                crest_icon.Unload(true);
            }
        }
    }

    /// <summary>
    /// Every tab is reset first. A state with no tab, such as Inactive, leaves all four inactive.
    /// </summary>
    void UpdateTabs()
    {
        battleTab.sprite = inactiveTabImage;
        guildTab.sprite = inactiveTabImage;
        leaderboardTab.sprite = inactiveTabImage;
        rewardsTab.sprite = inactiveTabImage;
        if (SM.CurrentState == "Battlelog")
        {
            battleTab.sprite = activeTabImage;
        }
        else if (SM.CurrentState == "Guild")
        {
            guildTab.sprite = activeTabImage;
        }
        else if (SM.CurrentState == "Leaderboard")
        {
            leaderboardTab.sprite = activeTabImage;
        }
        else if (SM.CurrentState == "Rewards")
        {
            rewardsTab.sprite = activeTabImage;
        }
    }
    /// <summary>
    /// Wraps a new instance of reference inside a fresh card button made from Globals.cardPrefab.
    /// The button is placed at the parent's local origin, and the wrapping GameObject is returned.
    /// </summary>
    GameObject InstantiateCard(GameObject reference, Transform parent)
    {
        GameObject go = Instantiate(SingletonConfig<Globals>.Instance.cardPrefab);
        CardButtonNew cb = go.GetComponent<CardButtonNew>();
        cb.transform.SetParent(parent, false);
        cb.transform.localPosition = Vector3.zero;
        if (cb)
        {
            GameObject instance = Instantiate(reference);
            instance.transform.SetParent(cb.transform, false);
            Card c = instance.GetComponent<Card>();
            cb.SetCard(c);
        }
        return go;
    }

    /// <summary>
    /// Builds the Battlelog tab: the brag card, the header and either the war view or the cooldown
    /// view. It marks the tab ready only when the crests have loaded.
    /// </summary>
    public void SetupBattlelog()
    {
        UIDesaturate uds = warBoxButton.GetComponent<UIDesaturate>();
        // Sets the war box button's desaturation to 0.
        uds.SetDesaturation(0.0f);
        GuildWarEvent guild_war_event = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
        // Destroys any earlier brag card so that repeated setups don't stack cards.
        foreach (Transform card in helpCardPosition.transform)
        {
            Destroy(card.gameObject);
        }
        // The brag card's EventTrigger is removed and its inner button is redirected to
        // OpenGuildWarGachaBox. Desaturation is also turned off on the card.
        GameObject card_go = RewardCollection.CreateCardGO(guild_war_event.bragCard, guild_war_event.bragCard.CardRarity, true, true, 1);
        if (card_go)
        {
            card_go.transform.SetParent(helpCardPosition.transform, false);
            card_go.transform.localPosition = Vector3.zero;
            Destroy(card_go.GetComponent<UnityEngine.EventSystems.EventTrigger>());
            Button btn = card_go.GetComponentInChildren<Button>();
            if (btn)
            {
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(delegate
                {
                    OpenGuildWarGachaBox();
                });
            }
            CardButtonNew cbn = card_go.GetComponentInChildren<CardButtonNew>();
            if (cbn) cbn.Desaturate = false;
        }
        // Without an eventBrag, the objective text keeps whatever it last showed.
        if (guild_war_event.eventBrag != null)
        {
            bragObjectiveText.text = guild_war_event.eventBrag.Description;
        }
        BattleKeysText.text = Singleton<Session>.Instance.Player.BattleKeys.ToString();
        GuildWar.GuildWarParticipant player_guild;
        GuildWar.GuildWarParticipant opponent_guild;
        GetParticipantGuilds(out player_guild, out opponent_guild);
        // The header is filled only when both participants were found, so a guild with no current
        // war keeps the old values.
        if (SingletonConfig<GuildWarController>.Instance.CurrentGuildWar != null
            && player_guild != null && opponent_guild != null)
        {
            guild1Name.text = player_guild.guild.name;
            guild2Name.text = opponent_guild.guild.name;
            guild1Score.text = string.Format("{0}", (player_guild.score));
            guild2Score.text = string.Format("{0}", (opponent_guild.score));
            guild1Crest.Set(player_guild.guild.crestBG, player_guild.guild.crestBGColor, player_guild.guild.crestIcon);
            guild2Crest.Set(opponent_guild.guild.crestBG, opponent_guild.guild.crestBGColor, opponent_guild.guild.crestIcon);
            // Example: scores 12 and 9 colour the player's score winning and the opponent's
            // losing; 9 and 12 swap that; 10 and 10 give both the draw colour.
            if (player_guild.score > opponent_guild.score)
            {
                guild1Score.color = winningColor;
                guild2Score.color = losingColor;
            }
            else if (player_guild.score < opponent_guild.score)
            {
                guild1Score.color = losingColor;
                guild2Score.color = winningColor;
            } else
            {
                guild1Score.color = drawColor;
                guild2Score.color = drawColor;
            }
        }
        // The choice is made on war time alone; any other period builds the cooldown view.
        if (SingletonConfig<GuildWarController>.Instance.IsWarTime())
        {
            SetupCurrentlyOnWar(player_guild, opponent_guild);
        }
        else
        {
            SetupCooldown(player_guild, opponent_guild);
        }

        // If the crests are still loading, AlreadySet stays false, so the root stays hidden and
        // Update repeats this setup after loading.
        if (CrestIconsLoaded())
        {
            AlreadySet = true;
            activation.Update();
        }
    }

    /// <summary>
    /// A participant whose guildId matches the player's guild becomes player_guild; any other
    /// becomes opponent_guild. The loop stops once both are set. Either stays null if no match
    /// exists. PlayerGuild must be set whenever a current war exists.
    /// </summary>
    void GetParticipantGuilds(out GuildWar.GuildWarParticipant player_guild, out GuildWar.GuildWarParticipant opponent_guild)
    {
        player_guild = null;
        opponent_guild = null;
        if (SingletonConfig<GuildWarController>.Instance.CurrentGuildWar != null)
        {
            foreach (GuildWar.GuildWarParticipant gwp in SingletonConfig<GuildWarController>.Instance.CurrentGuildWar.participants)
            {
                if (SingletonConfig<GuildController>.Instance.PlayerGuild.id == gwp.guildId)
                {
                    player_guild = gwp;
                } else
                {
                    opponent_guild = gwp;
                }

                if (player_guild != null && opponent_guild != null)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Needs both participants; otherwise it only logs an error.
    /// </summary>
    void SetupCurrentlyOnWar(GuildWar.GuildWarParticipant player_guild, GuildWar.GuildWarParticipant opponent_guild)
    {
        if (player_guild != null && opponent_guild != null)
        {
            TimeSpan t = new TimeSpan(0, 0, (int)SingletonConfig<GuildWarController>.Instance.SecondsToEndOfWar);

            // The "c" format gives the constant form, for example 01:05:30 for 3930 seconds.
            endOfEventCountdown.text = string.Format("{0:c}", t);
            // A battle UI that reports itself inactive is destroyed and rebuilt. An active one is
            // kept, so its dungeon setup and the attack listener are not repeated.
            if (battleUI != null &&  battleUI.IsActive() == false)
            {
                Destroy(battleUI.gameObject);
                battleUI = null;
            }
            if (battleUI == null)
            {
                GameObject go = Instantiate(battleUIPrefab);
                go.transform.SetParent(transform, false);
                battleUI = go.GetComponent<GuildDuelUI>();
                battleUI.SetUpDungeon(DungeonFlow.EGameMode.GuildWarBattle, SingletonConfig<GuildWarController>.Instance.dungeon, SingletonConfig<GuildWarController>.Instance.sceneName, SingletonConfig<GuildWarController>.Instance.partySize);
                attackButton.onClick.RemoveAllListeners();
                attackButton.onClick.AddListener(delegate
                {
                    CheckAndEnterBattle();
                });
            }
            // The log is rebuilt before the opponent list is refreshed from the opponent's members
            // and per-member scores.
            SetupLog();

            battleUI.RebuildDuelMemberList(opponent_guild.guild.members, opponent_guild.scores);
        }
        else
        {
            Debug.LogError("There isn't an active guild war!");
        }
    }

    /// <summary>
    /// Builds the log only when a current war and both participants exist. Otherwise it logs that
    /// the guild has just joined the event.
    /// </summary>
    void SetupCooldown(GuildWar.GuildWarParticipant player_guild, GuildWar.GuildWarParticipant opponent_guild)
    {
        if (SingletonConfig<GuildWarController>.Instance.CurrentGuildWar != null
            && player_guild != null && opponent_guild != null)
        {
            SetupLog();
        } else
        {
            Debug.Log("The guild just joined the event");
        }
    }

    /// <summary>
    /// Three paths. If buying is allowed, it either reports that the purchase cap is reached or
    /// opens the key popup. If buying is not allowed but a war is running, it reports the late-war
    /// purchase cutoff. Any other case logs an error.
    /// </summary>
    public void HandleBuyingBattleKeys()
    {
        GuildWarEvent active_guild_war_event = SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent;
        if (active_guild_war_event != null && SingletonConfig<GuildWarController>.Instance.CanBuyBattleKeys)
        {
            if (Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar >= active_guild_war_event.maximumPurchasableBattleKeys)
            {
                List<MessageBox.ButtonData> button_data = new List<MessageBox.ButtonData> {
                    new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
                };
                Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GUILD_WARS_KEYS_EXHAUSTED"), true, button_data, null);
            }
            else
            {
                // The popup is placed on the message box canvas and registered on the controller
                // as BattleKeysPopupInstance.
                GameObject popup = Instantiate(battleKeysPopupPrefab);
                popup.transform.SetParent(Singleton<MessageBoxManager>.Instance.Canvas.transform, false);
                SingletonConfig<GuildWarController>.Instance.BattleKeysPopupInstance = popup;
            }
        }
        else if (SingletonConfig<GuildWarController>.Instance.IsWarTime())
        {
            // The cutoff is converted to minutes and rounded half away from zero. Example: 90
            // seconds gives 1.5, shown as 2; 150 seconds gives 2.5, shown as 3.
            int remaining_seconds_rounded = (int)Math.Round(SingletonConfig<GuildWarController>.Instance.secondsBeforeWarEndPurchasingNotPermitted / 60f, MidpointRounding.AwayFromZero);
            var war_keys_timeout_string = StringExtension.Localise("GW_WAR_KEYS_TIMEOUT");
            string message = string.Format(war_keys_timeout_string, remaining_seconds_rounded);

            List<MessageBox.ButtonData> button_data = new List<MessageBox.ButtonData> {
                new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
            };
            Singleton<MessageBoxManager>.Instance.Enqueue(message, true, button_data, null);
        }
        else
        {
            Debug.LogError("Trying to buy keys during cooldown");
        }
    }

    /// <summary>
    /// If the player has fewer keys than the battle cost, for example 0 keys against a cost of 1,
    /// the purchase flow runs instead of the battle.
    /// </summary>
    void CheckAndEnterBattle()
    {
        if (Singleton<Session>.Instance.Player.BattleKeys < SingletonConfig<GuildWarController>.Instance.battleKeyCost)
        {
            HandleBuyingBattleKeys();
            return;
        } else
        {
            battleUI.Activate();
        }
    }

    /// <summary>
    /// Rebuilds the whole log. It clears the old rows, then adds the war start, recent battles, the
    /// war result, the key info and hero requests, then sorts the rows and scrolls to the bottom.
    /// </summary>
    void SetupLog()
    {
        foreach (Transform child in logHistoryItems)
        {
            Destroy(child.gameObject);
        }
        GuildWarController.LogItemMessage message = new GuildWarController.LogItemMessage();
        // The war start row is added only when the controller finds an opponent for the player's
        // guild.
        Guild player_guild = SingletonConfig<GuildWarController>.Instance.GetPlayerGuild(Singleton<Session>.Instance.PlayerId);
        Guild opponent_guild = SingletonConfig<GuildWarController>.Instance.CurrentGuildWar.GetOpponent(player_guild);
        if (opponent_guild != null)
        {
            message.messageType = GuildWarController.LogItemMessage.MessageType.WarStart;
            message.message = string.Format(StringExtension.Localise("GW_BATTLELOG_BATTLE_BEGUN"), player_guild.name, opponent_guild.name);
            message.timestamp = SingletonConfig<GuildWarController>.Instance.CurrentGuildWar.startTime;
            GameObject go = Instantiate(logMessagePrefab);
            GuildWarBattleInfoUI ui = go.GetComponent<GuildWarBattleInfoUI>();
            ui.Message = message;
            go.transform.SetParent(logHistoryItems, false);
        }
        int entries = 0;
        // Walks battles from newest to oldest and stops after maxBattleLogEntries. Example: 30
        // battles with a cap of 20 gives indices 29 down to 10.
        for (int i = SingletonConfig<GuildWarController>.Instance.CurrentGuildWar.battles.Count - 1;
                i >= 0 && entries < SingletonConfig<GuildWarController>.Instance.maxBattleLogEntries;
                entries++, i--)
        {
            GuildWarBattle battle = SingletonConfig<GuildWarController>.Instance.CurrentGuildWar.battles[i];
            Guild battle_guild = SingletonConfig<GuildWarController>.Instance.GetPlayerGuild(battle.initiator.playerId);
            // A battle with a non-empty completedBragId becomes a Brag row. Its text is the guild
            // post followed by the active event's brag log text, formatted with the initiator and
            // opponent names.
            if (battle.completedBragId != null && battle.completedBragId != "")
            {
                message = new GuildWarController.LogItemMessage();
                message.messageType = GuildWarController.LogItemMessage.MessageType.Brag;
                string initiator_name = SingletonConfig<GuildWarController>.Instance.GetPlayerName(battle.initiator.playerId);
                string oponent_name = SingletonConfig<GuildWarController>.Instance.GetPlayerName(battle.opponent.playerId);
                string guild_post = string.Format(StringExtension.Localise("GW_BRAG_GUILD_POST"), initiator_name);
                string brag_text =  string.Format(SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.eventBrag.BattleLogText, initiator_name, oponent_name);
                message.message = string.Format("{0} {1}", guild_post, brag_text);
                message.timestamp = battle.endOfBattleTimestamp;
                message.crest_bg = battle_guild.crestBG;
                message.crest_bgBorder = battle_guild.crestBGColor;
                message.crest_icon = battle_guild.crestIcon;
                // The row prefab depends on whether the initiator's guild is the player's guild.
                GameObject go = battle_guild.id == SingletonConfig<GuildController>.Instance.PlayerGuild.id ?
                    Instantiate(myGuildMessagePrefab) : Instantiate(opponentMessagePrefab);
                GuildWarBattleInfoUI ui = go.GetComponent<GuildWarBattleInfoUI>();
                ui.Message = message;
                go.transform.SetParent(logHistoryItems, false);
            }
            else
            {
                message = new GuildWarController.LogItemMessage();
                message.messageType = GuildWarController.LogItemMessage.MessageType.Battle;
                // The success or failure text depends only on the initiator's winner flag.
                message.message = battle.initiator.winner ?
                                              string.Format(StringExtension.Localise("GW_BATTLELOG_RESULTS_SUCCESS"),
                                                            SingletonConfig<GuildWarController>.Instance.GetPlayerName(battle.initiator.playerId),
                                                            SingletonConfig<GuildWarController>.Instance.GetPlayerName(battle.opponent.playerId))
                                                            :
                                              string.Format(StringExtension.Localise("GW_BATTLELOG_RESULTS_FAIL"),
                                                            SingletonConfig<GuildWarController>.Instance.GetPlayerName(battle.initiator.playerId),
                                                            SingletonConfig<GuildWarController>.Instance.GetPlayerName(battle.opponent.playerId));
                message.timestamp = battle.endOfBattleTimestamp;
                message.crest_bg = battle_guild.crestBG;
                message.crest_bgBorder = battle_guild.crestBGColor;
                message.crest_icon = battle_guild.crestIcon;
                GameObject go = battle_guild.id == SingletonConfig<GuildController>.Instance.PlayerGuild.id ?
                    Instantiate(myGuildMessagePrefab) : Instantiate(opponentMessagePrefab);
                GuildWarBattleInfoUI ui = go.GetComponent<GuildWarBattleInfoUI>();
                ui.Message = message;
                go.transform.SetParent(logHistoryItems, false);
            }
        }

        // If war ended, there is a war result message at the end.
        GuildWar guild_war = SingletonConfig<GuildWarController>.Instance.CurrentGuildWar;
        // Result row. is_my_guild_winner needs a strictly higher score, so a draw gives no bonus
        // even when the player's guild is reported as winner. Example: scores 12 and 9 with the
        // player as winner apply guildWinBonusPointsPercentage; scores 10 and 10 give 0 and use
        // the draw text.
        if (SingletonConfig<GuildWarController>.Instance.CurrentGuildWar.Ended)
        {
            GuildWar.GuildWarParticipant winner = guild_war.Winner;
            GuildWar.GuildWarParticipant loser = guild_war.Loser;
            bool is_my_guild_winner = winner.guildId == SingletonConfig<GuildController>.Instance.PlayerGuild.id && winner.score > loser.score;
            // my_participant is the winner entry when its guildId matches the player's guild, and
            // otherwise the loser entry.
            GuildWar.GuildWarParticipant my_participant = winner.guildId == SingletonConfig<GuildController>.Instance.PlayerGuild.id ? winner : loser;

            // calculate scores
            int my_guilds_player_score = my_participant.GetTotalBattleScore();
            int win_bonus_percentage = is_my_guild_winner ?
                                       SingletonConfig<GuildWarController>.Instance.guildWinBonusPointsPercentage :
                                       0;

            message = new GuildWarController.LogItemMessage();
            message.messageType = GuildWarController.LogItemMessage.MessageType.WarEnd;
            if (winner.score == loser.score)
            {
                Guild opponent_guild_draw = guild_war.GetOpponent(SingletonConfig<GuildController>.Instance.PlayerGuild);
                message.message = string.Format(StringExtension.Localise("GW_GUILD_DRAW"),
                                            SingletonConfig<GuildController>.Instance.PlayerGuild.name,
                                            opponent_guild_draw.name);
            } else
            {
                message.message = string.Format(StringExtension.Localise("GW_GUILD_WINNER_ANNOUNCE"),
                                            winner.guild.name, loser.guild.name);
            }
            // Four extra lines follow: the battle score total, the bonus percentage, the
            // participant's war score and the event score. The reward tier line is added only when
            // a tier exists.
            message.message += "\n" + string.Format(StringExtension.Localise("GW_GUILD_SCORE"), my_guilds_player_score);
            message.message += "\n" + string.Format(StringExtension.Localise("GW_WIN_MULTIPLIER"), win_bonus_percentage);
            message.message += "\n" + string.Format(StringExtension.Localise("GW_GUILD_BATTLE_TOTAL"), my_participant.score);
            message.message += "\n" + string.Format(StringExtension.Localise("GW_TOTAL_GUILD_SCORE"), SingletonConfig<GuildWarController>.Instance.EventScore);

            GuildWarEventRewardsTier tier = SingletonConfig<GuildWarController>.Instance.GetGuildRewardsTier();
            if (tier != null)
            {
                message.message += "\n" + string.Format(StringExtension.Localise("GW_CURRENT_REWARD_TIER"), tier.GetTierTitle());
            }

            message.timestamp = SingletonConfig<GuildWarController>.Instance.CurrentGuildWar.endTime;
            message.crest_bg = SingletonConfig<GuildController>.Instance.PlayerGuild.crestBG;
            message.crest_bgBorder = SingletonConfig<GuildController>.Instance.PlayerGuild.crestBGColor;
            message.crest_icon = SingletonConfig<GuildController>.Instance.PlayerGuild.crestIcon;
            GameObject go = Instantiate(endBattleMessagePrefab);
            GuildWarBattleInfoUI ui = go.GetComponent<GuildWarBattleInfoUI>();
            ui.Message = message;
            go.transform.SetParent(logHistoryItems, false);
        }

        // if war is active add the buy more keys button
        if (SingletonConfig<GuildWarController>.Instance.IsWarTime())
        {
            message = new GuildWarController.LogItemMessage();
            message.messageType = GuildWarController.LogItemMessage.MessageType.BattleKeys;
            // dynamicMessage is evaluated when the row produces its text, so later purchases show
            // up without rebuilding. Example: a cap of 10 with 4 bought shows 6 left to buy.
            message.dynamicMessage = () => {
                int remaining_purchaseable_keys = SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.maximumPurchasableBattleKeys - Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar;
                return string.Format(StringExtension.Localise("GW_BATTLE_KEYS_REMAINING"), Singleton<Session>.Instance.Player.BattleKeys, SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.battleKeyRefillCount)
                                        + " " + string.Format(StringExtension.Localise("GW_BATTLE_KEYS_LEFT_2_BUY"), remaining_purchaseable_keys, SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.maximumPurchasableBattleKeys);
            };

            GameObject go = Instantiate(logMessagePrefab);
            GuildWarBattleInfoUI ui = go.GetComponent<GuildWarBattleInfoUI>();
            ui.Message = message;
            go.transform.SetParent(logHistoryItems, false);

            // Add archetype requests
            entries = 0;
            for (int i = SingletonConfig<GuildWarController>.Instance.ArchetypeRequests.Count-1;
                    i >= 0 && entries < SingletonConfig<GuildWarController>.Instance.maxDonationLogEntries;
                    i--)
            {
                GuildWar.GuildWarArchetypeRequest req = SingletonConfig<GuildWarController>.Instance.ArchetypeRequests[i];
                AddArchetypeRequestLog(req, ref entries);
            }
        }

        // place messages in order
        List<GuildWarBattleInfoUI> logs = ((Component)logHistoryItems).GetComponentsInChildren<GuildWarBattleInfoUI>().ToList();
        // Whenever a WarStart, WarEnd or BattleKeys row is involved, rows are ordered by the
        // numeric order of their MessageType. All other pairs are ordered by timestamp. Where
        // those three rows land depends on how MessageType is declared.
        logs.Sort(delegate (GuildWarBattleInfoUI x, GuildWarBattleInfoUI y) {
            // order war start, war end and battle keys messages by their type
            if (x.Message.messageType == GuildWarController.LogItemMessage.MessageType.WarStart ||
                y.Message.messageType == GuildWarController.LogItemMessage.MessageType.WarStart ||
                x.Message.messageType == GuildWarController.LogItemMessage.MessageType.WarEnd ||
                y.Message.messageType == GuildWarController.LogItemMessage.MessageType.WarEnd ||
                x.Message.messageType == GuildWarController.LogItemMessage.MessageType.BattleKeys ||
                y.Message.messageType == GuildWarController.LogItemMessage.MessageType.BattleKeys)
            return x.Message.messageType < y.Message.messageType ? -1 : 1;

            return x.Message.timestamp < y.Message.timestamp ? -1 : 1;
        });
        // Sibling order sets the layout order, so the sorted list becomes the top-to-bottom order
        // of the log.
        for (int i = 0; i < logs.Count; i++)
        {
            logs[i].transform.SetSiblingIndex(i);
        }
        StartCoroutine(JumpToBottomOfLog());
    }

    /// <summary>
    /// Adds one hero-request row for the player's guild; requests from other guilds are ignored. A
    /// request with neither donor nor archetype is open. Any other request is shown as a donation
    /// and counts toward entries.
    /// </summary>
    public void AddArchetypeRequestLog(GuildWar.GuildWarArchetypeRequest r, ref int entries)
    {
        // Only add if it is for the user's guild
        if (r.guildId != SingletonConfig<GuildController>.Instance.PlayerGuild.id)
            return;

        GameObject go = Instantiate(myGuildMessagePrefab);
        GuildWarBattleInfoUI ui = go.GetComponent<GuildWarBattleInfoUI>();

        GuildWarController.LogItemMessage message = new GuildWarController.LogItemMessage();
        message.messageType = GuildWarController.LogItemMessage.MessageType.ArchetypeRequest;
        message.crest_bg = SingletonConfig<GuildController>.Instance.PlayerGuild.crestBG;
        message.crest_bgBorder = SingletonConfig<GuildController>.Instance.PlayerGuild.crestBGColor;
        message.crest_icon = SingletonConfig<GuildController>.Instance.PlayerGuild.crestIcon;
        message.timestamp = r.timeStamp;
        message.request = r;

        // no donor
        if (r.donorId == null && r.archetypeId == null)
        {
            message.message = string.Format(StringExtension.Localise("GW_HERO_REQUEST_NEED_HERO"),
                SingletonConfig<GuildWarController>.Instance.GetPlayerName(r.requesterId));
            // Only other members see the donate button on an open request; the requester's own row
            // has none.
            if (r.requesterId != Singleton<Session>.Instance.PlayerId)
            {
                ui.button.gameObject.SetActive(true);
                ui.button.onClick.AddListener(delegate ()
                {
                    DonateArchetype(r.requesterId);
                });
                ui.button.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = StringExtension.Localise("GUILD_BUTTON_DONATE");
            }
        }
        else
        {
            // The archetype name comes from the archetype whose Id equals the request's
            // archetypeId, and is then localised.
            message.message = string.Format(StringExtension.Localise("GW_CHAT_DONATED_A_HERO"),
                                            SingletonConfig<GuildWarController>.Instance.GetPlayerName(r.donorId),
                                            StringExtension.Localise(SingletonConfig<ArchetypeManager>.Instance.archetypes.Find(x => x.Id == r.archetypeId).archetypeName),
                                            SingletonConfig<GuildWarController>.Instance.GetPlayerName(r.requesterId));
            entries++;
        }
        ui.Message = message;
        go.transform.SetParent(logHistoryItems, false);
        // Each call starts its own scroll-to-bottom, so rows added outside SetupLog also bring the
        // log to its end.
        StartCoroutine(JumpToBottomOfLog());
    }

    /// <summary>
    /// Waits frame by frame until the root ui is active, then forces a layout rebuild so the
    /// content height is current. If the content is taller than the viewport, it scrolls to the end
    /// and runs culling. Example: content 1200 and viewport 400 set y to 800.
    /// </summary>
    public IEnumerator JumpToBottomOfLog ()
    {
        while (ui.activeSelf == false)
        {
            yield return new WaitForEndOfFrame();
        }
        RectTransform log_content = logHistoryItems as RectTransform;
        LayoutRebuilder.ForceRebuildLayoutImmediate(log_content);
        if (log_content.rect.height > logHistoryViewport.rect.height)
        {
            log_content.anchoredPosition = new Vector2(0, log_content.rect.height - logHistoryViewport.rect.height);
        }
        UpdateLogElementsVisibility();
    }

    /// <summary>
    /// Closes the battle view only if it exists and is active.
    /// </summary>
    public void OnWarEnded()
    {
        if (battleUI != null && battleUI.IsActive())
        {
            battleUI.Deactivate();
        }
    }

    /// <summary>
    /// The tier text is written only when a tier exists. The guild standing button is rewired to
    /// send "ShowGuild" each time this tab opens.
    /// </summary>
    void SetupRewards()
    {
        GuildWarEventRewardsTier tier = SingletonConfig<GuildWarController>.Instance.GetGuildRewardsTier();
        if (tier != null)
        {
            currentRewardText.text = string.Format(StringExtension.Localise("GW_CURRENT_REWARD_TIER"), tier.GetTierTitle());
        }

        if (guildStandingButton != null)
        {
            guildStandingButton.onClick.RemoveAllListeners();
            guildStandingButton.onClick.AddListener(delegate ()
            {
                SM.SendEvent("ShowGuild");
            });
        }
    }

    /// <summary>
    /// A coroutine, so it must be started with StartCoroutine. It shows the new key count, pulses
    /// it at up to double scale for 0.7 seconds and then removes the pulse. After that, if the
    /// purchase cap has been reached, it rebuilds the log.
    /// </summary>
    public IEnumerator OnKeysPurchased()
    {
        BattleKeysText.text = Singleton<Session>.Instance.Player.BattleKeys.ToString();
        BattleKeysText.gameObject.AddComponent<UIPulse>();
        var pulse = BattleKeysText.gameObject.GetComponent<UIPulse>();
        pulse.MaxScale = 2f;
        yield return new WaitForSeconds(0.7f);
        pulse.Remove();

        if (Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar >= SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent.maximumPurchasableBattleKeys)
        {
            // remove buy keys event
            SetupLog();
        }
    }

    /// <summary>
    /// Does nothing when the picker is already hidden. Otherwise it destroys every entry and hides
    /// the picker.
    /// </summary>
    public void CloseArchetypeDonationUI()
    {
        if (archetypeDonationUI.gameObject.activeInHierarchy)
        {
            foreach (Transform child in archetypeDonationList.transform)
            {
                Destroy(child.gameObject);
            }
            archetypeDonationUI.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Once DonatedArchetypes reaches maxArchetypeDonationsPerWar, only a message box shows.
    /// Otherwise the picker opens with one entry per owned archetype.
    /// </summary>
    public void DonateArchetype(string requester_id)
    {
        if (SingletonConfig<GuildWarController>.Instance.DonatedArchetypes.Count >= SingletonConfig<GuildWarController>.Instance.maxArchetypeDonationsPerWar)
        {
            List<MessageBox.ButtonData> button_data = new List<MessageBox.ButtonData> {
                new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
            };
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("GW_DONATE_MAXIMUM_REACHED"), true, button_data, null);
        } else
        {
            archetypeDonationUI.gameObject.SetActive(true);
            foreach (Archetype owned_archetype in Singleton<Session>.Instance.Player.Archetypes)
            {
                Archetype arch_ref = owned_archetype;
                GameObject go = Instantiate(archetypeDonationPrefab);
                go.GetComponent<HeroCollectionItem>().Archetype = arch_ref;
                // An archetype already donated is desaturated fully and gets no listener. Any
                // other entry donates to requester_id on click and then closes the picker, and
                // each listener captures its own arch_ref.
                if (SingletonConfig<GuildWarController>.Instance.DonatedArchetypes.Contains(arch_ref.Id) == false)
                {
                    go.GetComponent<Button>().onClick.AddListener(delegate ()
                    {
                        SingletonConfig<GuildWarController>.Instance.DonateArchetype(requester_id, arch_ref.Id);
                        CloseArchetypeDonationUI();
                    });
                } else
                {
                    go.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
                }
                go.transform.SetParent(archetypeDonationList.transform, false);
            }
        }
    }
}
