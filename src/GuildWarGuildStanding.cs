/*
 * Shows one guild's current reward tier and its members' war rankings in a closable popup. A
 * caller sets opponentGuild, or leaves it null for the player's own guild, and then calls
 * Populate. Populate fills the reward text and crest and asks GuildWarController to fetch the
 * matching member ranking list. When that fetch calls back, SetupGuildRanks rebuilds the player
 * rows. The controller holds both fetched lists, so SetupGuildRanks reads whichever one matches
 * the current opponentGuild.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;
using static GuildWar;

public class GuildWarGuildStanding : MonoBehaviour
{
    public TextMeshProUGUI guildCurrentRewardText;

    /// <summary>
    /// Null means the popup describes the player's own guild; a non-null entry switches every
    /// branch in Populate and SetupGuildRanks to the opponent's data.
    /// </summary>
    public GuildWarController.LeaderboardEntry opponentGuild { get; set; }
    public GameObject playersListEntryPrefab;
    public Transform playersList;

    public Button closeButton;

    public GameObject guildInfoContainer;
    public GuildCrest guildCrest;
    public Text guildName;

    void Start()
    {
        if (closeButton != null)
        {
            closeButton.onClick.RemoveAllListeners();
            // Closing destroys the whole popup rather than hiding it.
            closeButton.onClick.AddListener(() => Destroy(gameObject));
        }
    }

    /// <summary>
    /// Must run after opponentGuild is set, since the branch is chosen once here. The heading key
    /// depends on whether an event is active now: the current-tier key during an event, otherwise
    /// the final-tier key, with the tier title filling its {0}.
    /// </summary>
    public void Populate()
    {
        //Populate data
        string prefix = SingletonConfig<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent() ? "GW_CURRENT_REWARD_TIER" : "GW_TITLE_FINAL_REWARD_TIER";

        if (opponentGuild != null)
        {
            //This is an opponent, get its reward tier first
            GuildWarEvent currentEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
            // An opponent's tier comes from its leaderboard rank, through the relevant event's
            // rank-to-tier mapping.
            int tierNumber = currentEvent.GetTierForRank(opponentGuild.rank);
            GuildWarEventRewardsTier tier = SingletonConfig<GuildWarController>.Instance.GetRewardsTier(tierNumber);
            // With no matching tier, the reward text keeps whatever the prefab shows.
            if (tier != null)
            {
                guildCurrentRewardText.text = String.Format(prefix.Localise(), tier.GetTierTitle());
            }

            if (guildInfoContainer != null)
            {
                guildInfoContainer.SetActive(true);
                guildCrest.Set(opponentGuild.crest_bg, opponentGuild.crest_bgBorder, opponentGuild.crest_icon);
                guildName.text = opponentGuild.name;
            }

            // Rows are built only when the controller calls back, so the list stays as it was
            // until the fetch finishes.
            SingletonConfig<GuildWarController>.Instance.GetOpponentGuildRank(opponentGuild.id, () => {
                SetupGuildRanks();
            });
        }
        else
        {
            //This is our guild, get our reward
            GuildWarEventRewardsTier tier = SingletonConfig<GuildWarController>.Instance.GetGuildRewardsTier();
            if (tier != null)
            {
                guildCurrentRewardText.text = String.Format(prefix.Localise(), tier.GetTierTitle());
            }

            if (guildInfoContainer != null)
            {
                guildInfoContainer.SetActive(false);
            }

            SingletonConfig<GuildWarController>.Instance.GetGuildRank(() => {
                SetupGuildRanks();
            });
        }
    }

    void SetupGuildRanks()
    {
        // Checks only the list for the side being shown; a missing list logs an error and leaves
        // the existing rows in place.
        if ((opponentGuild == null && SingletonConfig<GuildWarController>.Instance.GuildMembersRanks == null) ||
            (opponentGuild != null && SingletonConfig<GuildWarController>.Instance.OpponentGuildMembersRanks == null))
        {
            Debug.LogError("No ranks within guild!");
            return;
        }

        // Old rows are destroyed before new ones are added; Unity removes them at the end of the
        // frame, so they still exist while the new rows are instantiated.
        foreach (Transform t in playersList.transform)
        {
            Destroy(t.gameObject);
        }

        //Get the list from the GuildWarController
        List<GuildWarController.GuildRankingEntry> rankingsList = opponentGuild != null ?
            SingletonConfig<GuildWarController>.Instance.OpponentGuildMembersRanks :
            SingletonConfig<GuildWarController>.Instance.GuildMembersRanks;

        foreach (var rankData in rankingsList)
        {
            GameObject button = GameObject.Instantiate(playersListEntryPrefab);
            button.transform.SetParent(playersList.transform, false);

            //Get basic data for GuildMemberButton
            GuildWarMemberButton memberButton  = button.GetComponent<GuildWarMemberButton>();

            // Each row gets its score view from the ranking entry and a GuildMember holding only
            // id, name, fame level and position.
            memberButton.SetUpScores(new GuildWarGuildMemberScore(rankData));
            GuildMember guildMember = new GuildMember();
            guildMember.playerId = rankData.id;
            guildMember.name = rankData.name;
            guildMember.fameLevel = rankData.fameLevel;
            guildMember.position = rankData.position;
            memberButton.GuildMember = guildMember;
        }

    }

}
