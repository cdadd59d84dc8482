/*
 * Drives the screen for battling a guildmate, either as a guild duel or as a guild war battle. A
 * StateMachine on the same object moves between the Inactive, ChooseOpponent and ChooseTeam
 * states. On each change, the ActivationController re-evaluates which panels show, based on the
 * state and the game mode. SetUpDungeon stores the mode, dungeon, scene and party size that
 * Activate, the visibility rules and EnterBattle later read. RebuildDuelMemberList fills the
 * opponent list, and ChooseTeam shows the picked opponent and opens team selection. EnterBattle
 * copies both teams into DungeonFlow and starts the fight.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildDuelUI : MonoBehaviour
{
    public GameObject ui;
    public GameObject guildMembersContainer;
    public RectTransform guildMembersList;
    public GameObject guildDuelMemberButtonPrefab;
    public GameObject guildWarBattleMemberButtonPrefab;

    public GameObject duelContainer;
    public Button battleButton;
    public TextMeshProUGUI battleButtonText;
    public RectTransform mainPanel;
    public RectTransform chooseTeamLayout;
    public RectTransform selectedOpponentContainer;

    public TextMeshProUGUI title;
    public TextMeshProUGUI guildWarsTitle;

    public DonatedArchetypeUI donatedArchetypeUI;

    public GameObject shieldTitleImage;
    public GameObject guildWarsImage;
    public GameObject shieldSideImage;

    public GameObject bragObjectiveContainer;
    public TextMeshProUGUI bragObjectiveText;
    public GameObject battlegroundEffectContainer;
    public Image battlegroundEffectIcon;
    public TextMeshProUGUI battlegroundEffectText;

    public GameObject guildWarsBattleHeader;
    public GameObject normalBattleTitle;
    public GameObject guildWarsBattleTitle;

    public Image backgroundPanel;
    public Sprite normalSprite;
    public Sprite guildWarsSprite;
    public TextMeshProUGUI opponentRankText;

    private StateMachine _SM = null;
    /// <summary>
    /// Holds every object-to-condition visibility rule built in Awake. The rules are applied only
    /// when Update runs on each state change.
    /// </summary>
    private ActivationController activation;
    private PVPDungeon dungeon;
    private string sceneName;
    /// <summary>
    /// The team size passed to the team order window and used to initialise both DungeonFlow teams.
    /// </summary>
    private int partySize;
    private DungeonFlow.EGameMode gameMode;

    /// <summary>
    /// The donated guildmate hero the player chose to add, or null. It is cleared whenever team
    /// selection is left or the donor panel is rebuilt, and it is added to the team only in guild
    /// war battles.
    /// </summary>
    private Archetype ExtraArchetype { get; set; }

    public StateMachine SM { get { return _SM; } }


    // Use this for initialization
    void Awake()
    {
        // The state machine is expected on the same GameObject, because every visibility rule and
        // IsActive read its CurrentState.
        _SM = GetComponent<StateMachine>();

        activation = new ActivationController();
        activation.Add(ui, () => _SM.CurrentState != "Inactive");
        activation.Add(guildMembersContainer, () => _SM.CurrentState == "ChooseOpponent");
        activation.Add(duelContainer, () => _SM.CurrentState == "ChooseTeam");

        activation.Add(bragObjectiveContainer, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle);
        activation.Add(battlegroundEffectContainer, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle);

        activation.Add(guildWarsBattleHeader, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");
        activation.Add(guildWarsBattleTitle, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");
        activation.Add(normalBattleTitle, () => gameMode != DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");

        activation.Add(guildWarsImage, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");
        activation.Add(shieldTitleImage, () => gameMode != DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");
        activation.Add(shieldSideImage, () => gameMode != DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseTeam");

        // The donated hero panel appears only during guild war team selection when a donor with at
        // least one archetype exists. This matches the test used before the panel is filled on
        // entering ChooseTeam.
        activation.Add(donatedArchetypeUI.gameObject, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseTeam" && SingletonConfig<GuildWarController>.Instance.Donor != null && SingletonConfig<GuildWarController>.Instance.Donor.Archetypes.Count > 0);
        activation.Add(opponentRankText.gameObject, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle);

        // The battle button starts disabled and fully greyed. It is later handed to the team order
        // window when team selection opens.
        battleButton.interactable = false;
        UIDesaturate desat = battleButton.gameObject.GetComponent<UIDesaturate>();
        if(desat == null)
        {
            desat = battleButton.gameObject.AddComponent<UIDesaturate>();
        }
        if (desat)
        {
            desat.SetDesaturation(1f);
        }
        // Clicks go to EnterBattle, which itself refuses to start with an incomplete team.
        battleButton.onClick.AddListener(() => EnterBattle());

        ExtraArchetype = null;

    }
    /// <summary>
    /// Stores the battle settings read later by Activate, the visibility rules and EnterBattle, and
    /// sets the button text for the mode. Modes other than the two checked here keep the existing
    /// button text.
    /// </summary>
    public void SetUpDungeon(DungeonFlow.EGameMode game_mode, PVPDungeon dungeon, string scene_name, int party_size)
    {
        gameMode = game_mode;
        this.dungeon = dungeon;
        sceneName = scene_name;
        partySize = party_size;
        if (gameMode == DungeonFlow.EGameMode.GuildDuel)
        {
            battleButtonText.text = "GUILD_DUEL_TITLE".Localise();
        }
        else if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
        {
            battleButtonText.text = "GW_BUTTON_ATTACK".Localise();

            // With no current war, the rank text keeps whatever it showed before.
            if(SingletonConfig<GuildWarController>.Instance.CurrentGuildWar != null)
            {
                GuildWar.GuildWarParticipant participant = SingletonConfig<GuildWarController>.Instance.CurrentGuildWar.GetOpponentParticipant(SingletonConfig<GuildController>.Instance.PlayerGuild);
                // Ranks are stored from zero, so stored rank 0 displays as 1. When no opponent
                // participant is found, the unranked text is shown instead.
                opponentRankText.text = string.Format( "GW_TITLE_GUILD_RANK".Localise(), participant != null ? (participant.rank + 1).ToString() : "ARENA_UNRANKED".Localise());
            }
        }
    }

    public void Activate()
    {
        _SM.SendEvent("Activate");
        // The background uses the war sprite only in guild war battles, and the normal sprite in
        // every other mode.
        backgroundPanel.sprite = gameMode == DungeonFlow.EGameMode.GuildWarBattle ? guildWarsSprite : normalSprite;
    }

    public void Deactivate()
    {
        _SM.SendEvent("Deactivate");
    }

    public bool IsActive()
    {
        return _SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Runs on each state transition. Visibility is refreshed first, so the panels match the new
    /// state before they are populated below.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();


        // Leaving team selection closes the team order window and clears the chosen duel players
        // and any selected donor hero, so entering again starts fresh.
        if(change.From == "ChooseTeam")
        {
            Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
            SingletonConfig<GuildController>.Instance.ClearDuelPlayers();
            ExtraArchetype = null;
        }

        if (change.To == "ChooseTeam")
        {
            // Forces the layout to rebuild now, so the panel's rects are current before the team
            // order window is shown inside chooseTeamLayout.
            LayoutRebuilder.ForceRebuildLayoutImmediate(mainPanel);
            Singleton<FrontEnd>.Instance.teamOrderWindow.Show(gameMode, partySize, Singleton<Session>.Instance.Player.Archetypes, battleButton, chooseTeamLayout, true);


            // Only the donor's first archetype is offered. The panel starts greyed with its button
            // visible, and old listeners are removed so that repeated entries don't stack click
            // handlers.
            if(donatedArchetypeUI != null && SingletonConfig<GuildWarController>.Instance.Donor != null && SingletonConfig<GuildWarController>.Instance.Donor.Archetypes.Count > 0)
            {
                donatedArchetypeUI.teamItem.SetArchetype( SingletonConfig<GuildWarController>.Instance.Donor.Archetypes[0]);
                donatedArchetypeUI.donor.text = string.Format( "GW_GUILDMATE_HERO".Localise(), SingletonConfig<GuildWarController>.Instance.Donor.PlayerName);
                donatedArchetypeUI.GetComponentInChildren<UIDesaturate>().SetDesaturation(1f);
                donatedArchetypeUI.button.GetComponent<Button>().onClick.RemoveAllListeners();
                ExtraArchetype = null;
                donatedArchetypeUI.button.gameObject.SetActive(true);

                donatedArchetypeUI.button.GetComponent<Button>().onClick.AddListener(()=> 
                {
                    // The player needs enough keys for the battle plus the donor surcharge. For
                    // example, a battle cost of 1 and a surcharge of 1 need at least 2 keys. With
                    // fewer keys, the buy-keys flow opens and no hero is selected.
                    if(Singleton<Session>.Instance.Player.BattleKeys < SingletonConfig<GuildWarController>.Instance.battleKeyCost + SingletonConfig<GuildWarController>.Instance.useDonatedArchetypeKeyCost )
                    {
                        Singleton<GuildWarUI>.Instance.HandleBuyingBattleKeys();
                    }
                    else
                    {
                        // On success the panel regains its colour, the button is hidden and the
                        // hero is stored for EnterBattle. Keys aren't deducted in this handler.
                        donatedArchetypeUI.GetComponentInChildren<UIDesaturate>().SetDesaturation(0f);
                        donatedArchetypeUI.button.gameObject.SetActive(false);
                        ExtraArchetype = SingletonConfig<GuildWarController>.Instance.Donor.Archetypes[0];
                    }

                });
            }

            if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                GuildWarEvent currentEvent = SingletonConfig<GuildWarController>.Instance.ActiveGuildWarEvent;
                if(currentEvent != null && currentEvent.eventBrag != null)
                {
                    bragObjectiveText.text = currentEvent.eventBrag.Description;
                }

                if(currentEvent != null)
                {
                    // The localisation key is built from the element name in upper case, so an
                    // element named Fire gives GW_BATTLEGROUND_FIRE. That text is then formatted
                    // with the buff amount.
                    battlegroundEffectText.text = string.Format( ("GW_BATTLEGROUND_" + currentEvent.eventElement.ToString().ToUpper()).Localise(), currentEvent.elementBuff);
                    battlegroundEffectIcon.sprite = SingletonConfig<CardManager>.Instance.GetElementIcon(currentEvent.eventElement);
                }

            }
        }
    }

    /// <summary>
    /// Replaces the member buttons. It destroys the existing cells, scrolls the list back to the
    /// top, then adds one cell per member except the local player. The optional scores map, keyed
    /// by player id, is read only for guild war cells.
    /// </summary>
    public void RebuildDuelMemberList(List<GuildMember> members, Dictionary<string, GuildWar.GuildWarGuildMemberScore> scores = null)
    {
        //clear out list
        foreach (Transform child in guildMembersList)
        {
            // Unity delays Destroy until the end of the frame, so the old cells are gone by the
            // next frame rather than right away.
            Destroy(child.gameObject);
        }

        guildMembersList.anchoredPosition = Vector2.zero;

        //loop through members and add cells
        for (int i = 0; i < members.Count; i++)
        {
            GuildMember member = members[i];

            if(member.playerId == Singleton<Session>.Instance.PlayerId)
            {
                continue;
            }

            GameObject memberCell = null;
            GuildMemberInfoBase memberInfo = null;
            if (gameMode == DungeonFlow.EGameMode.GuildDuel)
            {
                memberCell = Instantiate(guildDuelMemberButtonPrefab);
                memberInfo = memberCell.GetComponent<GuildDuelMemberButton>();
            }
            else if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                memberCell = Instantiate(guildWarBattleMemberButtonPrefab);
                memberInfo = memberCell.GetComponent<GuildWarBattleMemberButton>();

                // The cast relies on the war prefab carrying a GuildWarBattleMemberButton. Members
                // without a score entry get no scores set.
                GuildWarBattleMemberButton button = (GuildWarBattleMemberButton)memberInfo;

                if(scores != null && scores.ContainsKey(member.playerId))
                {
                    button.SetUpScores(scores[member.playerId]);
                }
            }
            // In modes other than duel and war battle no cell is created, so the list stays empty.
            if (memberCell != null && memberInfo != null)
            {
                memberCell.transform.SetParent(guildMembersList, false);
                memberInfo.GuildMember = member;
            }

        }
    }

    /// <summary>
    /// Switches to team selection and shows the opponent stored in GuildController above it.
    /// RefreshRating runs only after the opponent's two archetypes have been copied into
    /// GuildController.
    /// </summary>
    public void ChooseTeam()
    {
        _SM.SendEvent("ChooseTeam");

        //clear out selected opponent cont
        foreach (PitOpponentUI pitOppUI in selectedOpponentContainer.GetComponentsInChildren<PitOpponentUI>())
        {
            Destroy(pitOppUI.gameObject);
        }


        //sort the opponent at the top
        PitOpponentUI ui = Instantiate(SingletonConfig<Pit>.Instance.opponentPrefab);
        PitOpponentUI oppUI = ui.GetComponent<PitOpponentUI>();
        oppUI.transform.SetParent(selectedOpponentContainer.transform, false);
        oppUI.Opponent = SingletonConfig<GuildController>.Instance.opponentPlayer;
        // The card is shown for display only. Selection and points are hidden, and the refresh
        // button, which rerolls the opponent's team, stays active.
        oppUI.selectButton.SetActive(false);
        oppUI.pointsContainer.SetActive(false);
        oppUI.refreshButton.SetActive(true);
        oppUI.refreshButton.GetComponent<Button>().onClick.AddListener(() => RefreshOpponentTeam());

        // The archetypes shown on the card become the opponent team that EnterBattle builds.
        SingletonConfig<GuildController>.Instance.opponentArchetype1 = oppUI.Archetype1;
        SingletonConfig<GuildController>.Instance.opponentArchetype2 = oppUI.Archetype2;

        Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();


    }

    /// <summary>
    /// Rerolls the opponent card's archetypes and copies them into GuildController. The rating is
    /// refreshed even when no card is found.
    /// </summary>
    public void RefreshOpponentTeam()
    {
        PitOpponentUI oppUI = selectedOpponentContainer.GetComponentInChildren<PitOpponentUI>();
        if (oppUI)
        {
            oppUI.RefreshArchetypes();
            SingletonConfig<GuildController>.Instance.opponentArchetype1 = oppUI.Archetype1;
            SingletonConfig<GuildController>.Instance.opponentArchetype2 = oppUI.Archetype2;
        }
        Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();

    }

    public void EnterBattle()
    {
        // Refuses to start unless the team order window reports a complete team, and shows a
        // message with a single OK button instead.
        if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("DC_TEAM_INCOMPLETE".Localise(),
                                                            true,
                                                            new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
                                                            null,
                                                            null,
                                                            null);

            return;
        }

        // Init Singleton<DungeonFlow>
        Singleton<DungeonFlow>.Instance.SceneName = sceneName;
        // DungeonFlow is set up with the stored settings before the teams are built and the
        // dungeon is started.
        Singleton<DungeonFlow>.Instance.GameMode = gameMode;
        Singleton<DungeonFlow>.Instance.Dungeon = dungeon;

        // Created the opponent team based on their selected team

        Singleton<DungeonFlow>.Instance.OpponentTeam.Initialise(partySize);
        // The opponent team is given the player data and the two archetypes stored from the
        // opponent card, whatever partySize is.
        Singleton<DungeonFlow>.Instance.OpponentTeam.player = SingletonConfig<GuildController>.Instance.opponentPlayer.player;
        Singleton<DungeonFlow>.Instance.OpponentTeam.AddTeamMember(SingletonConfig<GuildController>.Instance.opponentArchetype1);
        Singleton<DungeonFlow>.Instance.OpponentTeam.AddTeamMember(SingletonConfig<GuildController>.Instance.opponentArchetype2);

        Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(partySize);

        // Selected heroes are added in the window's order. In guild war battles, BragManager is
        // told about each choice first.
        foreach (TeamOrderWindow.TeamMember teamMember in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
        {
            if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                Singleton<BragManager>.Instance.OnArchetypeChosen(teamMember.Archetype);
            }
            Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(teamMember.Archetype);
        }

        // The donor hero joins after the player's own heroes, and only in guild war battles.
        if (gameMode == DungeonFlow.EGameMode.GuildWarBattle && ExtraArchetype != null)
        {
            Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(ExtraArchetype);
            
        }

        // The front end switches to the crawl before StartDungeon(0) runs. Brag tracking and
        // analytics for war battles follow the start.
        Singleton<FrontEnd>.Instance.StartDungeonCrawl();
       

        Singleton<DungeonFlow>.Instance.StartDungeon(0);
        if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
        {
            Singleton<BragManager>.Instance.OnBattleBegin();
        }


        if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
        {
            Analytics.OnGuildWarBattleStart();
        }
    }


}
