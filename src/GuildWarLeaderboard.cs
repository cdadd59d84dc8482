/*
 * Drives a paged guild war leaderboard with navigation by page, by reward tier, to the top and to
 * the player's guild. Every navigation method sets GuildWarController.LeaderboardRankToShow and
 * asks the controller to fetch numLeaderboardEntries rows. PopulateLeaderboard rebuilds the list
 * when the fetch calls back. It also derives displayTier from the start rank and shows that tier's
 * top prize. Update reads displayTier every frame to enable or disable the tier and shortcut
 * buttons.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

using static GuildWar;

public class GuildWarLeaderboard : MonoBehaviour
{
    public GuildWarRewardUI topPrize;
    public GameObject leaderboardEntries;
    public GameObject leaderboardEntryPrefab;

    /// <summary>
    /// Passed on to the top prize display, where it decides whether tapping the prize opens the
    /// rewards wheel.
    /// </summary>
    public bool TopPrizeButtonActive { get; set; }
    public Button tierUpButton;
    public Button tierDownButton;
    public Button myGuildButton;
    public Button topGuildsButton;

    public int numLeaderboardEntries;

    public GameObject leaderboardUpButtonPrefab;
    public GameObject leaderboardDownButtonPrefab;

    public Button closeButton;

    /// <summary>
    /// Reward tier of the first rank shown. It stays -1 until the first PopulateLeaderboard, so
    /// until then the tier-up and top buttons are disabled.
    /// </summary>
    private int displayTier = -1;

    void Start()
    {
        if (closeButton != null)
        {
            closeButton.onClick.RemoveAllListeners();
            closeButton.onClick.AddListener(() => Destroy(gameObject));
        }
    }

    /// <summary>
    /// Needs GetRelevantEvent to return an event on every frame. Tier-down is enabled only while
    /// displayTier is below the last tier and a later tier with a start rank exists. My-guild is
    /// enabled only when the guild has a rank and its tier is not the one shown.
    /// </summary>
    void Update()
    {
        GuildWarEvent guildWarEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();
        tierUpButton.interactable = topGuildsButton.interactable = displayTier > 0;
        tierDownButton.interactable = displayTier < guildWarEvent.GetNumberOfTiers() - 1 && FindPreviousTier() < guildWarEvent.GetNumberOfTiers();
        myGuildButton.interactable = SingletonConfig<GuildWarController>.Instance.Rank != -1 &&
            (SingletonConfig<GuildWarController>.Instance.GetGuildRewardsTierNumber() != displayTier);
    }

    /// <summary>
    /// A rank of -1 means the guild is unranked, so the view falls back to the top of the board and
    /// the fetch is not made relative to the player.
    /// </summary>
    public void ZoomToMyGuild()
    {
        SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow = (int)SingletonConfig<GuildWarController>.Instance.Rank;
        bool relativeToPlayer = true;
        if (SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow == -1)
        {
            SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow = 0;
            relativeToPlayer = false;
        }

        SingletonConfig<GuildWarController>.Instance.GetLeaderboard(
            numLeaderboardEntries,
            relativeToPlayer,
            () => {
                PopulateLeaderboard();
            });
    }

    public void ZoomToTop()
    {
        SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow = 0;
        SingletonConfig<GuildWarController>.Instance.GetLeaderboard(
            numLeaderboardEntries,
            false,
            () => {
                PopulateLeaderboard();
            });
    }

    /// <summary>
    /// Example with 10 entries per page and 100 signed-up guilds: from rank 85 the start becomes
    /// 95. Since 95 + 10 exceeds 100, it is pulled back to 90, so the last page stays full. With a
    /// guild count of 0 or less, no clamp is applied.
    /// </summary>
    public void NextLeaderboardPage()
    {
        SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow += numLeaderboardEntries;

        if (SingletonConfig<GuildWarController>.Instance.NumSignedUpGuilds > 0 &&
            SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow + numLeaderboardEntries > SingletonConfig<GuildWarController>.Instance.NumSignedUpGuilds)
        {
            SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow = SingletonConfig<GuildWarController>.Instance.NumSignedUpGuilds - numLeaderboardEntries;
        }

        SingletonConfig<GuildWarController>.Instance.GetLeaderboard(
            numLeaderboardEntries,
            false,
            () => {
                PopulateLeaderboard();
            });
    }

    /// <summary>
    /// Moves to a lower tier index. FindNextTier returns -1 when already at tier 0, and that is
    /// clamped back to tier 0.
    /// </summary>
    public void NextLeaderboardTier()
    {
        GuildWarEvent guildWarEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();

        int tier = FindNextTier();

        if (tier < 0)
        {
            tier = 0;
        }

        SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow = guildWarEvent.GetRankForTier(tier);
        SingletonConfig<GuildWarController>.Instance.GetLeaderboard(
            numLeaderboardEntries,
            false,
            () => {
                PopulateLeaderboard();
            });
    }

    /// <summary>
    /// Walks down from the tier before displayTier, skipping tiers whose start rank is -1, and
    /// stops at 0 even if tier 0 has none. From displayTier 0 it returns -1 without looping.
    /// </summary>
    int FindNextTier()
    {
        GuildWarEvent guildWarEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();

        int tier = displayTier - 1;
        while (guildWarEvent.GetRankForTier(tier) == -1 && tier > 0)
        {
            tier--;
        }

        return tier;
    }

    public void PreviousLeaderboardPage()
    {
        // Paging back from rank 5 with 10 entries gives -5, which is clamped to 0.
        SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow -= numLeaderboardEntries;
        if (SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow < 0)
        {
            SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow = 0;
        }

        SingletonConfig<GuildWarController>.Instance.GetLeaderboard(
            numLeaderboardEntries,
            false,
            () => {
                PopulateLeaderboard();
            });
    }

    public void PreviousLeaderboardTier()
    {
        GuildWarEvent guildWarEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();

        int tier = FindPreviousTier();
        // FindPreviousTier returns a value past the end when no later tier has a start rank; in
        // that case nothing is fetched.
        if (tier >= guildWarEvent.RewardTiers.Count)
        {
            return;
        }

        SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow = guildWarEvent.GetRankForTier(tier);
        SingletonConfig<GuildWarController>.Instance.GetLeaderboard(
            numLeaderboardEntries,
            false,
            () => {
                PopulateLeaderboard();
            });
    }

    /// <summary>
    /// Walks up from the tier after displayTier, skipping tiers whose start rank is -1. If none is
    /// found, the result ends at GetNumberOfTiers, which callers treat as no tier.
    /// </summary>
    int FindPreviousTier()
    {
        GuildWarEvent guildWarEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();

        int tier = displayTier + 1;
        while (guildWarEvent.GetRankForTier(tier) == -1 && tier < guildWarEvent.GetNumberOfTiers())
        {
            tier++;
        }

        return tier;
    }

    /// <summary>
    /// Rebuilds the whole list from the controller's current LeaderboardEntries, adding paging
    /// buttons above and below the rows when needed.
    /// </summary>
    private void PopulateLeaderboard(bool relative_to_player = false, bool only_display_tier = false)
    {
        foreach (Transform t in leaderboardEntries.transform)
        {
            Destroy(t.gameObject);
        }

        // The up button is added only when the first fetched row is not rank 0, so the top page
        // has none.
        if (SingletonConfig<GuildWarController>.Instance.LeaderboardEntries.Count > 0 && SingletonConfig<GuildWarController>.Instance.LeaderboardEntries[0].rank > 0)
        {
            GameObject upButton = GameObject.Instantiate(leaderboardUpButtonPrefab);
            upButton.transform.SetParent(leaderboardEntries.transform, false);
            Button upButtonButton = upButton.GetComponent<Button>();

            upButtonButton.onClick.AddListener(() => {
                PreviousLeaderboardPage();
            });
        }

        foreach (var leaderboardEntry in SingletonConfig<GuildWarController>.Instance.LeaderboardEntries)
        {
            GameObject button = GameObject.Instantiate(leaderboardEntryPrefab);
            button.transform.SetParent(leaderboardEntries.transform, false);

            GuildWarLeaderboardEntryUI buttonUI = button.GetComponent<GuildWarLeaderboardEntryUI>();
            buttonUI.LeaderboardEntry = leaderboardEntry;
            buttonUI.scoreText.text = leaderboardEntry.score.ToString();
            buttonUI.winsLossesText.text = string.Format("{0}/{1}", leaderboardEntry.wins, leaderboardEntry.losses);
        }

        // The down button appears while the start rank is below the guild count minus one page;
        // with 100 guilds and 10 per page, starts 0 to 89 show it.
        if (SingletonConfig<GuildWarController>.Instance.NumSignedUpGuilds > -1 &&
            SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow < SingletonConfig<GuildWarController>.Instance.NumSignedUpGuilds - numLeaderboardEntries)
        {
            GameObject downButton = GameObject.Instantiate(leaderboardDownButtonPrefab);
            downButton.transform.SetParent(leaderboardEntries.transform, false);
            Button downButtonButton = downButton.GetComponent<Button>();

            downButtonButton.onClick.AddListener(() => {
                NextLeaderboardPage();
            });
        }

        //Get events controller
        GuildWarEvent guildWarEvent = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();

        // A rank outside every tier gives a negative tier, which is clamped to 0 so the top prize
        // lookup uses tier 0.
        displayTier = guildWarEvent.GetTierForRank(SingletonConfig<GuildWarController>.Instance.LeaderboardRankToShow);
        if (displayTier < 0)
        {
            displayTier = 0;
        }

        topPrize.RewardsTier = SingletonConfig<GuildWarController>.Instance.GetRewardsTier(displayTier);
        topPrize.ButtonActive = TopPrizeButtonActive;
        // Populate is a coroutine that may wait for a card to load, so it is started on this
        // object.
        StartCoroutine(topPrize.Populate());
    }
}
