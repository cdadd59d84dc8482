/*
 * Runs the guild screen. A state machine (SM) moves between states such as Inactive, Active,
 * JoinGuild, SearchGuild and CreateGuild, and an ActivationController shows or hides each panel
 * from predicates on that state, DisplayGuild and the picker flags. These predicates are checked
 * every frame and again before content changes. Leaving Inactive starts on-demand loading of the
 * crest icons. Until loading ends the canvas stays faded out and Close and Back do nothing. After
 * that the Active state sends the player to their own guild, their invitations or the list of
 * joinable guilds. Guild details appear in the shared guildInfo panel, which has its own state
 * machine, and the list, search, create, leave and messaging actions go through GuildController.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GuildUI : Singleton<GuildUI>
{
    /// <summary>
    /// Chooses which list the JoinGuild state fills: joinable guilds (Normal) or invitations
    /// (Invite). None matters because ShowGuildsToJoin and ShowInvites only send an event when the
    /// type changes, so resetting to None makes the next call always switch state.
    /// </summary>
    public enum EShowJoinType
    {
        None,
        Normal,
        Invite,
    }

    /// <summary>
    /// When true, the activation predicate shows the languages picker. ConfirmLanguageChoice clears
    /// it.
    /// </summary>
    public bool selectLanguage { get; set; }

    /// <summary>
    /// When true, the crest picker window is shown. SelectCrest clears it.
    /// </summary>
    public bool selectCrest { get; set; }

    protected override bool Persistent
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Passes through to guildInfo.Guild, so a null guildInfo reads as null and the setter does
    /// nothing. A non-null value hides the guild list, the tabs and the search panel, because their
    /// predicates require DisplayGuild == null.
    /// </summary>
    public Guild DisplayGuild
    {
        get => guildInfo ? guildInfo.Guild : null;

        set
        {
            if (guildInfo)
                guildInfo.Guild = value;
        }
    }

    public EShowJoinType showJoinType { get; set; }

    public GameObject ui;
    public CanvasGroup uiCanvas;

    public Button backButton;
    public Button dimmerButton;

    public TextMeshProUGUI windowTitle;

    public ScrollRect guildScrollRect;
    public RectTransform guildList;

    public GameObject joinGuildBG;

    public GameObject joinGuildTabs;
    public GameObject joinGuildElements;
    public GameObject inviteElements;

    public UIDesaturate guildsTabDesat;
    public GameObject guildsTabBar;

    public UIDesaturate guildInvitationsTabDesat;
    public GameObject guildInvitationsTabBar;

    /// <summary>
    /// Desaturation applied to whichever join tab is not selected. The selected tab gets zero.
    /// </summary>
    public float tabDesaturateAmount;

    public GameObject invitationsPip;
    public Toggle blockInvitesToggle;

    public GameObject searchGuild;
    public GameObject noSearchResults;

    public GameObject advancedSearchItems;
    /// <summary>
    /// Zero-based fame level, which is why every label shows searchMinFame + 1. The same field
    /// serves both the guild search and the player search in guildInfo's InvitePlayers state.
    /// </summary>
    [HideInInspector]
    public int searchMinFame;
    public TextMeshProUGUI searchMinFameText;

    public Button searchButton;
    public InputField searchInput;

    public GameObject languages;
    public Text searchGuildLanguage;
    /// <summary>
    /// Language label used while guildInfo is in edit mode, kept apart from SearchLanguage so that
    /// editing a guild does not change the search filter.
    /// </summary>
    private string editingLanguage;
    public GameObject selectCrestWindow;
    public Transform crestList;

    public GuildInfoUI guildInfo;

    public GameObject createGuild;
    public TextMeshProUGUI createGuildCost;

    public Button toGuildWarsButton;

    public GameObject guildButtonPrefab;
    public GameObject guildCrestPrefab;
    public GameObject rewardsReceivedPrefab;

    public List<OnDemandSprite> crestIcons;
    public List<Sprite> crestBackgrounds;
    public List<Sprite> crestBackgroundBorders;
    public List<Color> crestBackgroundColours;

    /// <summary>
    /// Non-null only while the crest icons are loading. Update, Close and Back check it to hold off
    /// routing and navigation until loading ends.
    /// </summary>
    private OnDemandReferenceLoader onDemandReferenceLoader;

    public Toggle searchJoinableToggle;
    public Toggle anyLanguageToggle;

    public GameObject messageAllPrefab;

    public StateMachine SM;

    private ActivationController activation = new ActivationController();

    protected override void Awake()
    {
        base.Awake();

        SM = GetComponent<StateMachine>();
    }

    private void Start()
    {
        // The search filter starts at the lowest fame level a guild may require. The joinable-only
        // filter starts off.
        searchMinFame = SingletonConfig<GuildController>.Instance.fameLevelRequired;
        searchJoinableToggle.isOn = false;

        // Each predicate controls one object's active state. Every predicate is checked on
        // activation.Update(), which runs each frame and before content is filled in.
        activation.Add(ui, () => SM.CurrentState != "Inactive");
        activation.Add(guildScrollRect.gameObject, () => (SM.CurrentState == "JoinGuild" || SM.CurrentState == "SearchGuild") && DisplayGuild == null);

        activation.Add(joinGuildTabs, () => SM.CurrentState == "JoinGuild" && DisplayGuild == null);
        activation.Add(joinGuildElements, () => SM.CurrentState == "JoinGuild" && DisplayGuild == null && showJoinType == EShowJoinType.Normal);
        activation.Add(inviteElements, () => SM.CurrentState == "JoinGuild" && DisplayGuild == null && showJoinType == EShowJoinType.Invite);

        activation.Add(searchGuild, () => SM.CurrentState == "SearchGuild" && DisplayGuild == null);
        // Depends on guildList.childCount, so it also shows while a search is still pending,
        // because the list is cleared on entering SearchGuild.
        activation.Add(noSearchResults, () => SM.CurrentState == "SearchGuild" && guildList.childCount == 0);
        activation.Add(createGuild.gameObject, () => SM.CurrentState == "CreateGuild");

        // The details panel also stays visible when its own state machine is in SearchGuild, even
        // with no guild being displayed.
        activation.Add(guildInfo.gameObject, () => DisplayGuild != null || guildInfo.SM.CurrentState == "SearchGuild");

        activation.Add(languages, () => selectLanguage);
        activation.Add(selectCrestWindow, () => selectCrest);

        activation.Add(invitationsPip, () => HasInvites());

        // The "any language" option is offered only for searches and never when editing a guild's
        // own language.
        activation.Add(anyLanguageToggle.gameObject, () => selectLanguage && !guildInfo.IsInEditMode());

        activation.Add(toGuildWarsButton.gameObject, () => SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent());
        // Clears existing listeners first so that the button runs only this handler, which closes
        // the guild screen and then opens the guild war battlelog.
        toGuildWarsButton.onClick.RemoveAllListeners();
        toGuildWarsButton.onClick.AddListener(delegate
            {
                Close();
                SingletonConfig<GuildWarController>.Instance.ShowBattlelog();
            });
        // The editing language starts as the active localisation package's language. An empty
        // SearchLanguage means "any language".
        editingLanguage = Singleton<LocalisationManager>.Instance.ActivePackage.languageString;
        SearchLanguage = string.Empty;

        blockInvitesToggle.isOn = Singleton<Session>.Instance.Player.BlockInvites;
        blockInvitesToggle.onValueChanged.AddListener(delegate (bool b) { SingletonConfig<GuildController>.Instance.SetBlockInvites(b); });
    }

    private void Update()
    {
        activation.Update();

        // The canvas fades toward 1 only once crest loading has finished and the OpenGuild
        // onboarding step is complete. Otherwise it fades toward 0. The lerp factor deltaTime*10
        // closes about a sixth of the gap per frame at 60 fps.
        float a = 0.0f;

        if (onDemandReferenceLoader == null)
            a = 1.0f;

        if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("OpenGuild"))
            a = 0.0f;

        uiCanvas.alpha = Mathf.Lerp(uiCanvas.alpha, a, Time.deltaTime * 10.0f);

        // The loader is ticked until HasLoaded, then dropped. The alpha target above is computed
        // before this, so the fade-in starts on the frame after loading ends.
        if (onDemandReferenceLoader != null && !onDemandReferenceLoader.HasLoaded)
        {
            onDemandReferenceLoader.Update();
        }
        else
        {
            onDemandReferenceLoader = null;
        }

        // Active is only a routing state: once loading has finished, the screen leaves it in the
        // same frame.
        if ((SM.CurrentState == "Active") && (onDemandReferenceLoader == null))
        {
            if (SingletonConfig<GuildController>.Instance.PlayerGuild != null)
            {
                SM.SendEvent("OpenGuild");

                // A guild with one member (or none) opens guildInfo in InvitePlayers, so a lone
                // leader is taken straight to inviting players. Larger guilds open in OpenGuild.
                string text = SingletonConfig<GuildController>.Instance.PlayerGuild.members.Count <= 1 ? "InvitePlayers" : "OpenGuild";

                ShowGuildInfo(SingletonConfig<GuildController>.Instance.PlayerGuild, text);
            }
            else
            {
                // Reset so that ShowInvites or ShowGuildsToJoin sends JoinGuild even when the last
                // visit used the same list type.
                showJoinType = EShowJoinType.None;

                if (HasInvites())
                {
                    ShowInvites();
                }
                else
                {
                    ShowGuildsToJoin();
                }
            }
        }

        // With the joinable-only filter on, the minimum fame is clamped each frame to the player's
        // own fame level. For example, a minimum of 7 with the player at 4 becomes 4 and is shown
        // as 5.
        if (searchJoinableToggle.isOn)
        {
            if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
            {
                searchMinFame = Mathf.Min(searchMinFame, Singleton<Session>.Instance.Player.FameLevel);
                searchMinFameText.text = (searchMinFame + 1).ToString();
            }
        }
    }

    public bool IsActive()
    {
        return SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Reacts to each SM transition. Activation is refreshed first so the panels for the new state
    /// are active before their contents are filled.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        if (change.To == "Active")
        {
            // Starts the fade-in from transparent and clears any guild left from the last visit.
            uiCanvas.alpha = 0.0f;

            DisplayGuild = null;
        }
        else if (change.To == "JoinGuild")
        {
            windowTitle.text = "GUILD_BANNER_JOIN".Localise();

            // The selected tab is shown at full colour with its bar hidden. The other tab is
            // desaturated and shows its bar.
            if (showJoinType == EShowJoinType.Normal)
            {
                guildsTabDesat.SetDesaturation(0);
                guildsTabBar.SetActive(false);

                guildInvitationsTabDesat.SetDesaturation(tabDesaturateAmount);
                guildInvitationsTabBar.SetActive(true);
            }
            else
            {
                guildsTabDesat.SetDesaturation(tabDesaturateAmount);
                guildsTabBar.SetActive(true);

                guildInvitationsTabDesat.SetDesaturation(0);
                guildInvitationsTabBar.SetActive(false);
            }

            // Invitations are shown with invites = true, which makes Join go through directly and
            // keeps the Deny buttons visible.
            List<Guild> list = showJoinType == EShowJoinType.Normal ? SingletonConfig<GuildController>.Instance.GuildsToJoin : SingletonConfig<GuildController>.Instance.GuildInvitations;
            AddGuildsToList(list, showJoinType == EShowJoinType.Invite);
        }
        else if (change.To == "SearchGuild")
        {
            windowTitle.text = "GUILD_BANNER_FIND_A_GUILD".Localise();

            // Destroy is deferred until the end of the frame, so the old rows still count as
            // children during this frame.
            foreach (RectTransform rt in guildList)
            {
                Destroy(rt.gameObject);
            }

            // A transition from SearchGuild to itself submits the query. Entering SearchGuild from
            // any other state resets the filters instead.
            if (change.From == "SearchGuild")
            {
                string searchString = searchInput.text.Trim();
                // The label holds the language in the local language. The query needs its English
                // name.
                string textToQuery = Singleton<LocalisationManager>.Instance.LanguageInLocalToLanguageInEnglish(searchGuildLanguage.text);

                int searchFameLower = searchMinFame;
                // The upper fame bound is the player's current fame when only joinable guilds are
                // wanted, and the player's fame cap otherwise.
                int searchFameUpper = searchJoinableToggle.isOn ? Singleton<Session>.Instance.Player.FameLevel : Singleton<Session>.Instance.Player.fameLevelCap;

                // Hidden until the results callback runs, so a second query cannot start while one
                // is in flight.
                searchButton.gameObject.SetActive(false);

                SingletonConfig<GuildController>.Instance.SearchForGuild(searchString, searchJoinableToggle.isOn, textToQuery, 
                                                                            searchFameLower, searchFameUpper, 
                                                                            delegate (List<Guild> results)
                {
                    searchButton.gameObject.SetActive(true);
                    AddGuildsToList(results, false);
                });
            }
            else
            {
                searchMinFame = SingletonConfig<GuildController>.Instance.fameLevelRequired;
                searchMinFameText.text = (searchMinFame + 1).ToString();
                // An empty SearchLanguage is shown as the localised "any language" text.
                searchGuildLanguage.text = SearchLanguage == string.Empty ? "GUILD_LANGUAGE_ANY".Localise() : SearchLanguage;
            }
        }
        else if (change.To == "CreateGuild")
        {
            windowTitle.text = "GUILD_BUTTON_CREATE_GUILD".Localise();
            createGuildCost.text = SingletonConfig<GuildController>.Instance.createGuildCost.ToString();

            // Builds a draft guild locally: empty name, the active language, the minimum fame
            // requirement and the player as Leader. Nothing is sent until CreateGuild() is called.
            var g = new Guild(string.Empty);
            g.language = Singleton<LocalisationManager>.Instance.ActiveLanguage;
            g.minFameLevel = SingletonConfig<GuildController>.Instance.fameLevelRequired;
            g.AddMember(EGuildPosition.Leader, Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.Player);

            ShowGuildInfo(g, "CreateGuild");
        }

        // Only on opening from Inactive: zooms the world map to the guild location and queues
        // every crest icon for loading.
        if ((change.From == "Inactive") && (change.To != "Inactive"))
        {
            onDemandReferenceLoader = new OnDemandReferenceLoader();

            MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Guild);
            if (mapLocation)
                mapLocation.ZoomIn();

            foreach (OnDemandSprite ods in crestIcons)
            {
                onDemandReferenceLoader.AddReference(ods);
            }

            onDemandReferenceLoader.Load();
        }

        // An empty From is excluded, so the first transition into Inactive does not run this
        // teardown.
        if (change.To == "Inactive" && change.From != string.Empty && change.From != "Inactive")
        {
            // Closes the details panel, restores the map camera, unloads the crest icons that were
            // loaded on opening and leaves guild chat if the player is in a guild.
            guildInfo.SM.SendEvent("Quit");

            MapLocation mapLocation = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Guild);

            if (mapLocation)
            {
                Singleton<WorldMap>.Instance.UpdateCameraActivation();
                mapLocation.ZoomOut(false);
            }

            foreach (OnDemandSprite crestIcon in crestIcons)
            {
                crestIcon.Unload(true);
            }

            if (SingletonConfig<GuildController>.Instance.PlayerGuild != null)
            {
                Chat.LeaveGuildChat();
            }
        }
    }

    /// <summary>
    /// Rebuilds the list with one button per guild, in list order. The wiring depends on
    /// guildInfo's state when the list is built. In its SearchGuild state a tap only loads the
    /// guild into guildInfo, and the Join and Deny buttons are hidden. Otherwise a tap fetches the
    /// members and opens the details, and Join and Deny are wired up.
    /// </summary>
    public void AddGuildsToList(List<Guild> guild_list, bool invites = false)
    {
        foreach (RectTransform t in guildList)
        {
            Destroy(t.gameObject);
        }

        // Scrolls back to the top for the new contents.
        guildList.anchoredPosition = Vector2.zero;

        for (int i = 0; i < guild_list.Count; i++)
        {
            Guild guild = guild_list[i];
            GameObject go = Instantiate(guildButtonPrefab);
            go.transform.SetParent(guildList, false);

            GuildButton guild_button = go.GetComponent<GuildButton>();
            guild_button.Guild = guild;

            if (guildInfo.SM.CurrentState == "SearchGuild")
            {
                guild_button.button.onClick.AddListener(delegate ()
                {
                    // Members are fetched before the guild is shown, so the details panel has the
                    // member list when it appears.
                    SingletonConfig<GuildController>.Instance.PullGuildMembers(guild, delegate ()
                    {
                        guildInfo.Guild = guild;
                    });
                });

                guild_button.joinButton.gameObject.SetActive(false);
                guild_button.denyButton.gameObject.SetActive(false);
            }
            else
            {
                guild_button.button.onClick.AddListener(delegate ()
                {
                    SingletonConfig<GuildController>.Instance.PullGuildMembers(guild, delegate ()
                    {
                        ShowGuildInfo(guild, "JoinGuild");
                    });
                });

                guild_button.joinButton.onClick.AddListener(delegate ()
                {
                    // Open guilds and invitations join at once. For any other access type, Join
                    // only opens the guild's details.
                    if (guild.accessType == EGuildAccess.Open || invites)
                    {
                        JoinGuild(guild);
                    }
                    else
                    {
                        SingletonConfig<GuildController>.Instance.PullGuildMembers(guild, delegate ()
                        {
                            ShowGuildInfo(guild, "JoinGuild");
                        });
                    }
                });

                guild_button.denyButton.onClick.AddListener(delegate ()
                {
                    DenyInvite(guild);
                });

                // Deny applies only to invitations, so it is hidden in the normal list.
                if (!invites)
                {
                    guild_button.denyButton.gameObject.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing if the normal list is already the chosen type. Set showJoinType to None first
    /// to force a switch.
    /// </summary>
    public void ShowGuildsToJoin()
    {
        if (showJoinType != EShowJoinType.Normal)
        {
            showJoinType = EShowJoinType.Normal;

            SM.SendEvent("JoinGuild");
        }
    }

    public void ShowInvites()
    {
        if (showJoinType != EShowJoinType.Invite)
        {
            showJoinType = EShowJoinType.Invite;

            SM.SendEvent("JoinGuild");
        }
    }

    /// <summary>
    /// Returns false when there is no GuildController instance, so the invitations pip and Update's
    /// routing can run without one.
    /// </summary>
    public bool HasInvites()
    {
        return SingletonConfig<GuildController>.Instance ? SingletonConfig<GuildController>.Instance.HasInvites() : false;
    }

    /// <summary>
    /// Cycles the access type of the guild being edited and relabels it. The localisation key is
    /// built from the upper-cased enum name, so InviteOnly gives GUILD_MEMBERSHIP_TYPE_INVITEONLY.
    /// </summary>
    public void NextMembershipType()
    {
        if (guildInfo.IsInEditMode())
        {
            NextMembershipType(ref guildInfo.Guild.accessType);

            guildInfo.accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", guildInfo.Guild.accessType.ToString().ToUpper()).Localise();
        }
    }

    public void PrevMembershipType()
    {
        if (guildInfo.IsInEditMode())
        {
            PrevMembershipType(ref guildInfo.Guild.accessType);

            guildInfo.accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", guildInfo.Guild.accessType.ToString().ToUpper()).Localise();
        }
    }

    /// <summary>
    /// Steps through the EGuildAccess values from Open to InviteOnly in numeric order. Stepping
    /// past InviteOnly wraps to Open.
    /// </summary>
    public void NextMembershipType(ref EGuildAccess membership_type)
    {
        int result = (int)membership_type;
        result++;

        if (result > (int)EGuildAccess.InviteOnly)
        {
            result = (int)EGuildAccess.Open;
        }

        membership_type = (EGuildAccess)result;
    }

    /// <summary>
    /// The reverse of NextMembershipType: stepping below Open wraps to InviteOnly.
    /// </summary>
    public void PrevMembershipType(ref EGuildAccess membership_type)
    {
        int result = (int)membership_type;
        result--;

        if (result < (int)EGuildAccess.Open)
        {
            result = (int)EGuildAccess.InviteOnly;
        }

        membership_type = (EGuildAccess)result;
    }

    /// <summary>
    /// Picks which value to change by context, in this order: the guild search filter, the
    /// InvitePlayers player filter (which shares searchMinFame), then the edited guild's minimum
    /// fame. Outside these contexts nothing changes.
    /// </summary>
    public void NextMinFameLevel()
    {
        if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
        {
            NextMinFameLevel(ref searchMinFame, searchJoinableToggle.isOn);

            searchMinFameText.text = (searchMinFame + 1).ToString();
        }
        else if(guildInfo.SM.CurrentState == "InvitePlayers")
        {
            NextMinFameLevel(ref searchMinFame, false);

            guildInfo.playerSearchMinFameText.text = (searchMinFame + 1).ToString();
        }
        else if (guildInfo.IsInEditMode())
        {
            NextMinFameLevel(ref guildInfo.Guild.minFameLevel, false);

            guildInfo.minFameLevel.text = string.Format("{0}+", guildInfo.Guild.minFameLevel + 1);
        }
    }

    /// <summary>
    /// Steps up and wraps back to fameLevelRequired. Only the search states use the joinable bound.
    /// With fameLevelRequired 0 and a cap of 4, a value of 4 becomes 5, which exceeds 4 and resets
    /// to 0.
    /// </summary>
    private void NextMinFameLevel(ref int min_fame, bool joinable)
    {
        min_fame = min_fame + 1;
        int max_fame_level = Singleton<Session>.Instance.Player.fameLevelCap;

        // Checks this screen's SM, not guildInfo's. The InvitePlayers and edit-mode contexts
        // therefore always use the fame cap.
        if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
        {
            max_fame_level = joinable ? Singleton<Session>.Instance.Player.FameLevel : Singleton<Session>.Instance.Player.fameLevelCap;
        }

        if (min_fame > max_fame_level)
        {
            min_fame = SingletonConfig<GuildController>.Instance.fameLevelRequired;
        }
    }

    public void PrevMinFameLevel()
    {
        if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
        {
            PrevMinFameLevel(ref searchMinFame, searchJoinableToggle.isOn);

            searchMinFameText.text = (searchMinFame + 1).ToString();
        }
        else if (guildInfo.SM.CurrentState == "InvitePlayers")
        {
            PrevMinFameLevel(ref searchMinFame, false);

            guildInfo.playerSearchMinFameText.text = (searchMinFame + 1).ToString();
        }
        else if (guildInfo.IsInEditMode())
        {
            PrevMinFameLevel(ref guildInfo.Guild.minFameLevel, false);

            guildInfo.minFameLevel.text = string.Format("{0}+", guildInfo.Guild.minFameLevel + 1);
        }
    }


    /// <summary>
    /// Steps down, and going below fameLevelRequired wraps to the maximum. For example, with
    /// fameLevelRequired 0, joinable search on and player fame 3, a value of 0 becomes -1 and wraps
    /// to 3.
    /// </summary>
    public void PrevMinFameLevel(ref int min_fame, bool joinable)
    {
        min_fame = min_fame - 1;
        int max_fame_level = Singleton<Session>.Instance.Player.fameLevelCap;

        if (SM.CurrentState == "SearchGuild" || SM.CurrentState == "SearchGuildResults")
        {
            max_fame_level = joinable ? Singleton<Session>.Instance.Player.FameLevel : Singleton<Session>.Instance.Player.fameLevelCap;
        }

        if (min_fame < SingletonConfig<GuildController>.Instance.fameLevelRequired)
        {
            min_fame = max_fame_level;
        }
    }

    /// <summary>
    /// Ignored while the crest icons are still loading. Otherwise both state machines are told to
    /// quit.
    /// </summary>
    private void Close()
    {
        if (onDemandReferenceLoader == null)
        {
            SM.SendEvent("Quit");
            guildInfo.SM.SendEvent("Quit");
        }
    }

    /// <summary>
    /// Back goes to the details panel while a guild is shown or while that panel is searching. Only
    /// otherwise does this screen's SM go back. Back is ignored during loading.
    /// </summary>
    public void Back()
    {
        if (onDemandReferenceLoader == null)
        {
            if (DisplayGuild != null)
            {
                guildInfo.SM.SendEvent("Back");
            }
            else if (guildInfo.SM.CurrentState == "SearchGuild")
            {
                guildInfo.SM.SendEvent("Back");
            }
            else
            {
                SM.SendEvent("Back");
            }
        }
    }

    public string SearchLanguage { get; private set; }

    /// <summary>
    /// Opens the language picker only while editing a guild, searching with no guild shown, or
    /// searching for players to invite. It first ticks the toggles whose label text matches the
    /// current choice, so the picker opens on the current selection.
    /// </summary>
    public void ChooseLanguage()
    {
        if (guildInfo.IsInEditMode() || (SM.CurrentState == "SearchGuild" && guildInfo.Guild == null) || guildInfo.SM.CurrentState == "InvitePlayers")
        {
            string selected_language = guildInfo.IsInEditMode() ? editingLanguage : SearchLanguage;

            Toggle[] toggles = languages.GetComponentsInChildren<Toggle>(true);
            foreach (Toggle toggle in toggles)
            {
                if (toggle == anyLanguageToggle)
                {
                    // The "any" toggle stands for the empty selection.
                    toggle.isOn = selected_language == string.Empty;
                    continue;
                }

                // Labels may be legacy Text or TextMeshPro. TextMeshPro is checked only when there
                // is no Text.
                Text text_component = toggle.GetComponentInChildren<Text>();

                if (text_component)
                {
                    if (text_component)
                        toggle.isOn = text_component.text == selected_language;
                }
                else
                {
                    TextMeshProUGUI tMeshTextComponent = toggle.GetComponentInChildren<TextMeshProUGUI>();

                    if (tMeshTextComponent)
                    {
                        toggle.isOn = tMeshTextComponent.text == selected_language;
                    }
                }
            }

            selectLanguage = true;
        }
    }

    /// <summary>
    /// Takes the first toggle that is on and stops there. Choosing "any" clears only
    /// SearchLanguage. The chosen label is written to editingLanguage in edit mode and to
    /// SearchLanguage otherwise.
    /// </summary>
    public void ConfirmLanguageChoice()
    {
        Toggle[] toggles = languages.GetComponentsInChildren<Toggle>(true);

        foreach (Toggle toggle in toggles)
        {
            if (toggle.isOn)
            {
                if (toggle == anyLanguageToggle)
                {
                    SearchLanguage = string.Empty;
                    break;
                }

                Text textComponent = toggle.GetComponentInChildren<Text>();

                if (textComponent)
                {
                    if (textComponent)
                    {
                        if (guildInfo.IsInEditMode())
                        {
                            editingLanguage = textComponent.text;
                        }
                        else
                        {
                            SearchLanguage = textComponent.text;
                        }
                    }
                }
                else
                {
                    TextMeshProUGUI tmTextComponent = toggle.GetComponentInChildren<TextMeshProUGUI>();

                    if (tmTextComponent)
                    {
                        if (guildInfo.IsInEditMode())
                        {
                            editingLanguage = tmTextComponent.text;
                        }
                        else
                        {
                            SearchLanguage = tmTextComponent.text;
                        }
                    }
                }
                break;
            }
        }

        // Applies the choice to whichever context is open: the guild search label, the player
        // search label, or the edited guild's language, which is stored in English and shown in
        // the local language.
        if (SM.CurrentState == "SearchGuild")
        {
            searchGuildLanguage.text = SearchLanguage == string.Empty ? "GUILD_LANGUAGE_ANY".Localise() : SearchLanguage;
        }
        else if (guildInfo.SM.CurrentState == "InvitePlayers")
        {
            if (guildInfo.Guild != null)
            {
                guildInfo.playerSearchLanguage.text = SearchLanguage == string.Empty ? "GUILD_LANGUAGE_ANY".Localise() : SearchLanguage;
            }
        }
        else if (guildInfo.Guild != null)
        {
            guildInfo.Guild.language = Singleton<LocalisationManager>.Instance.LanguageInLocalToLanguageInEnglish(editingLanguage);
            guildInfo.language.text = editingLanguage;
        }

        selectLanguage = false;
    }

    /// <summary>
    /// Builds the crest grid once, the first time it is opened, as every combination of background
    /// colour, background and icon. For example, 4 colours, 3 backgrounds and 10 icons give 120
    /// crests.
    /// </summary>
    public void EditCrest()
    {
        if (guildInfo.IsInEditMode())
        {
            selectCrest = true;

            if (crestList.transform.childCount == 0)
            {
                for (int bg_col_i = 0; bg_col_i < crestBackgroundColours.Count; bg_col_i++)
                {
                    for (int bg_i = 0; bg_i < crestBackgrounds.Count; bg_i++)
                    {
                        for (int icon_i = 0; icon_i < crestIcons.Count; icon_i++)
                        {
                            GameObject go = Instantiate(guildCrestPrefab);
                            GuildCrest guild_crest = go.GetComponent<GuildCrest>();
                            guild_crest.Set(bg_i, bg_col_i, icon_i);
                            guild_crest.transform.SetParent(crestList.transform, false);

                            Button crest_button = go.AddComponent<Button>();

                            // The loop variables are copied so that each click handler captures
                            // its own indices rather than the shared loop variables.
                            int bg_i_copy = bg_i;
                            int bg_col_i_copy = bg_col_i;
                            int icon_i_copy = icon_i;
                            crest_button.onClick.AddListener(delegate ()
                            {
                                SelectCrest(bg_i_copy, bg_col_i_copy, icon_i_copy);
                            });
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes the choice to the displayed guild, updates the preview crest if it exists yet and
    /// closes the picker.
    /// </summary>
    public void SelectCrest(int bg, int bg_color, int icon)
    {
        DisplayGuild.crestBG = bg;
        DisplayGuild.crestBGColor = bg_color;
        DisplayGuild.crestIcon = icon;

        // It's possible to be in edit mode so fast, the crest can be null
        if (guildInfo.crest)
        {
            guildInfo.crest.Set(bg, bg_color, icon);
        }

        selectCrest = false;
    }

    /// <summary>
    /// The name can be set only while creating a guild. Blank or whitespace-only input leaves the
    /// current name and title unchanged.
    /// </summary>
    public void EditGuildName()
    {
        if (guildInfo.IsInCreateMode())
        {
            Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(delegate (string guild_name)
            {
                if (guild_name.Trim() != string.Empty)
                {
                    DisplayGuild.name = guild_name;
                    guildInfo.title.text = guild_name;
                }
            }, "ENTER_GUILD_NAME".Localise(), 16);
        }
    }

    /// <summary>
    /// The motto can be changed in edit mode. Blank input is ignored, just as for the name.
    /// </summary>
    public void EditGuildMotto()
    {
        if (guildInfo.IsInEditMode())
        {
            Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(delegate (string motto)
            {
                if (motto.Trim() != string.Empty)
                {
                    DisplayGuild.motto = motto;
                    guildInfo.motto.text = motto;
                }
            }, "ENTER_GUILD_MOTTO".Localise(), 25);
        }
    }

    /// <summary>
    /// Sets the guild and refreshes activation before sending the mode event, so the details panel
    /// is already active when its state machine changes state. In create mode the title and motto
    /// show placeholder prompts.
    /// </summary>
    private void ShowGuildInfo(Guild guild, string mode)
    {
        DisplayGuild = guild;

        activation.Update();

        guildInfo.SM.SendEvent(mode);

        if (mode == "CreateGuild")
        {
            guildInfo.title.text = "GUILD_CREATE_GUILD_NAME_HERE".Localise();
            guildInfo.motto.text = "GUILD_CREATE_GUILD_MOTTO_HERE".Localise();
        }
    }

    /// <summary>
    /// Sends JoinGuild directly while invitations remain. ShowInvites would do nothing, because the
    /// type is already Invite, and the list would not be rebuilt without this event.
    /// </summary>
    public void DenyInvite(Guild guild)
    {
        SingletonConfig<GuildController>.Instance.DenyInvite(guild);

        if (!HasInvites())
        {
            ShowGuildsToJoin();
        }
        else
        {
            SM.SendEvent("JoinGuild");
        }
    }

    /// <summary>
    /// When the join succeeds, the screen switches to OpenGuild and shows the player's new guild as
    /// GuildController returns it.
    /// </summary>
    private void JoinGuild(Guild guild)
    {
        SingletonConfig<GuildController>.Instance.JoinGuild(guild, delegate ()
         {
             SM.SendEvent("OpenGuild");

             ShowGuildInfo(SingletonConfig<GuildController>.Instance.PlayerGuild, "OpenGuild");
         });
    }

    /// <summary>
    /// Refuses a blank name with a message box. Otherwise the draft is submitted, and on success
    /// the screen moves to GuildCreated with the details panel in InvitePlayers.
    /// </summary>
    public void CreateGuild()
    {
        if (DisplayGuild != null)
        {
            if (DisplayGuild.name.Trim() == string.Empty)
            {
                Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_GIVE_YOUR_GUILD_A_NAME".Localise(), true, new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                }, null);
            }
            else
            {
                SingletonConfig<GuildController>.Instance.CreateGuild(DisplayGuild, delegate ()
                 {
                     SM.SendEvent("GuildCreated");
                     guildInfo.SM.SendEvent("InvitePlayers");
                 });
            }
        }
    }

    /// <summary>
    /// Requires PlayerGuild to be set. The checks run in order. An active guild war ban on leaving
    /// shows a notice. A sole member with guild deletion forbidden gets the same notice. A leader
    /// with other members is told they cannot leave. Only the remaining cases get a Yes/No
    /// confirmation, and Yes calls LeaveGuild.
    /// </summary>
    public void LeaveGuild()
    {
        GuildMember self = SingletonConfig<GuildController>.Instance.PlayerGuild.GetMember(Singleton<Session>.Instance.PlayerId);

        if (SingletonConfig<GuildWarController>.Instance.LeavingGuildForbidden)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("GW_GUILD_NO_LEAVE".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            }, null);
        }
        else if (SingletonConfig<GuildController>.Instance.PlayerGuild.members.Count == 1 && SingletonConfig<GuildWarController>.Instance.DeletingGuildForbidden)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("GW_GUILD_NO_LEAVE".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            }, null);
        }
        else if (self.position == EGuildPosition.Leader && SingletonConfig<GuildController>.Instance.PlayerGuild.members.Count > 1)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_LEAVE_TEXT_LEADER".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            }, null);
        }
        else
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_LEAVE_TEXT".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonDataAction("FE_YES".Localise(), delegate (MessageBox.ButtonData o)
                {
                    SingletonConfig<GuildController>.Instance.LeaveGuild();
                },MessageBox.ButtonData.ButtonType.Generic),
                new MessageBox.ButtonDataAction("FE_NO".Localise(), delegate (MessageBox.ButtonData o)
                {

                }, MessageBox.ButtonData.ButtonType.Cancel)
            }, null);
        }
    }

    /// <summary>
    /// Shows a rewards popup for one giver under the screen's root object and destroys it when it
    /// is dismissed.
    /// </summary>
    public void GiveRewards(string giver)
    {
        GameObject rewards_ui_go = Instantiate(rewardsReceivedPrefab);
        RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();

        if (rewards_ui)
        {
            rewards_ui.transform.SetParent(ui.transform, false);
            rewards_ui.GenerateUI(new List<string>() { giver });

            rewards_ui.SetupDismissButtons(delegate ()
            {
                Destroy(rewards_ui_go);
            });
        }
    }

    /// <summary>
    /// When the cooldown has run out, opens the keyboard with GuildController.MessageAll as the
    /// callback. Otherwise it shows the remaining cooldown, with MessageAllUnavailable passed for
    /// the text and a predicate that turns true once the cooldown reaches zero.
    /// </summary>
    public void MessageAll()
    {
        if (SingletonConfig<GuildController>.Instance.SecondsToNextMessageAll <= 0)
        {
            Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(SingletonConfig<GuildController>.Instance.MessageAll, string.Empty, -1, messageAllPrefab);
        }
        else
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(MessageAllUnavailable, true, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            }, () => SingletonConfig<GuildController>.Instance.SecondsToNextMessageAll <= 0);
        }
    }

    /// <summary>
    /// Turns the remaining seconds into a TimeSpan for the localised format. For example, 125
    /// seconds is 00:02:05.
    /// </summary>
    private string MessageAllUnavailable()
    {
        var t = new System.TimeSpan(0, 0, SingletonConfig<GuildController>.Instance.SecondsToNextMessageAll);
        return string.Format("GUILD_MESSAGE_ALL_COOLDOWN".Localise(), t);
    }
}
