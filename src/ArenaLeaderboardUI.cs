/*
 * Shows one page of the arena leaderboard held by the Arena config singleton. The zoom and paging
 * methods first move Arena's LeaderboardRankToShow, and the zoom methods also move
 * LeaderboardScoreToShow. Each then calls GetLeaderboard for numLeaderboardEntries rows, with
 * PopulateLeaderboard as the callback. PopulateLeaderboard rebuilds the row objects from
 * LeaderboardEntries, adds up and down paging buttons when showMore is set, and records
 * displayTier and displayRank. Update uses those two values to decide whether the top-players and
 * my-rank buttons can be pressed. Ranks are zero-based internally and shown plus one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BestHTTP;
using System.Linq;

public class ArenaLeaderboardUI : MonoBehaviour
{

    public GameObject leaderboardEntries;
    public GameObject leaderboardEntryPrefab;
    public Button myRankButton;
    public Button topPlayersButton;
    public int numLeaderboardEntries;
    public bool showMore;
    public TextMeshProUGUI seasonTimer;

    public bool TopPrizeButtonActive { get; set;}

    public GameObject leaderboardUpButtonPrefab;
    public GameObject leaderboardDownButtonPrefab;

    /// <summary>
    /// Both stay -1 until the first populate, so the top-players button is disabled before any page
    /// has been shown.
    /// </summary>
    private int displayTier = -1;
    private int displayRank = -1;

    void Start()
    {
        if (topPlayersButton != null) {
            topPlayersButton.onClick.RemoveAllListeners();
            topPlayersButton.onClick.AddListener(() => {
                ZoomToTop();
            }); 
        }     
        if (myRankButton != null) {
            myRankButton.onClick.RemoveAllListeners();
            myRankButton.onClick.AddListener(() => {
                ZoomToMyRank();
            }); 
        }        
    }

    void Update()
    {
        if (topPlayersButton != null) {
            // Enabled only when the shown page sits in a tier above 0 and doesn't start at rank 0.
            // After ZoomToTop the first rank is 0, so the button disables itself.
            topPlayersButton.interactable = displayTier > 0 && displayRank != 0 
            && SingletonConfig<Arena>.Instance.LeaderboardEntries.Count >0;
        }
        if (myRankButton != null) {
            // Enabled only when the player has a rank, is in the current season, and the page
            // being shown is in a different tier from the player's own score.
            myRankButton.interactable = SingletonConfig<Arena>.Instance.PlayerRank != -1
                && SingletonConfig<Arena>.Instance.GetTierIndex(SingletonConfig<Arena>.Instance.PlayerScore) != displayTier && SingletonConfig<Arena>.Instance.PlayerInSeason;
        }
        if (seasonTimer != null) {
            seasonTimer.text = System.TimeSpan.FromSeconds(SingletonConfig<Arena>.Instance.SecondsToArenaCooldown).ToPrettyString();
        }
    }


    public void ZoomToMyRank(string seasonId = null)
    {
        bool relative_to_player;
        // A player who is unranked or outside the season falls back to a page starting at rank 0,
        // and it isn't fetched relative to the player.
        if (SingletonConfig<Arena>.Instance.PlayerRank == -1 || !SingletonConfig<Arena>.Instance.PlayerInSeason)
        {
            SingletonConfig<Arena>.Instance.LeaderboardRankToShow = 0;
            relative_to_player = false;
        }
        else
        {
            SingletonConfig<Arena>.Instance.LeaderboardRankToShow = SingletonConfig<Arena>.Instance.PlayerRank;
            relative_to_player = true;
        }

        SingletonConfig<Arena>.Instance.LeaderboardScoreToShow = SingletonConfig<Arena>.Instance.PlayerScore;

        SingletonConfig<Arena>.Instance.GetLeaderboard(numLeaderboardEntries, relative_to_player, true, 0, seasonId, () => { PopulateLeaderboard(); });
    }

    public void ZoomToTop(string seasonId = null)
    {
        SingletonConfig<Arena>.Instance.LeaderboardRankToShow = 0;
        // The target score is taken from tier 0 rather than from the player's score.
        SingletonConfig<Arena>.Instance.LeaderboardScoreToShow = SingletonConfig<Arena>.Instance.GetScoreForTier(0, true);

        SingletonConfig<Arena>.Instance.GetLeaderboard(numLeaderboardEntries, false, true, 0, seasonId, () => { PopulateLeaderboard(); });
        
    }

    public void PreviousLeaderboardPage(string seasonId = null)
    {
        // Moving back from rank 5 with 10 rows per page gives -5, which is clamped to 0.
        SingletonConfig<Arena>.Instance.LeaderboardRankToShow -= numLeaderboardEntries;
        if (SingletonConfig<Arena>.Instance.LeaderboardRankToShow < 0)
        {
           SingletonConfig<Arena>.Instance.LeaderboardRankToShow = 0;
        }

        SingletonConfig<Arena>.Instance.GetLeaderboard(numLeaderboardEntries, false, true, 0, seasonId, () => { PopulateLeaderboard(); });
    }

    public void NextLeaderboardPage(string seasonId = null)
    {
        SingletonConfig<Arena>.Instance.LeaderboardRankToShow += numLeaderboardEntries;
        // The page is clamped so it ends at MaxKnownRank. With MaxKnownRank 95 and 10 rows, moving
        // from 80 to 90 gives 90 + 10 > 95, so the start becomes 85. No clamp applies while
        // MaxKnownRank is 0 or less.
        if (SingletonConfig<Arena>.Instance.MaxKnownRank > 0 && SingletonConfig<Arena>.Instance.LeaderboardRankToShow + numLeaderboardEntries > SingletonConfig<Arena>.Instance.MaxKnownRank)
        {
           SingletonConfig<Arena>.Instance.LeaderboardRankToShow = SingletonConfig<Arena>.Instance.MaxKnownRank - numLeaderboardEntries;
        }

        SingletonConfig<Arena>.Instance.GetLeaderboard(numLeaderboardEntries, false, true, 0, seasonId, () => { PopulateLeaderboard(); });

    }
    private void PopulateLeaderboard(bool relative_to_player = false, bool only_display_tier = false)
    {
        // With no entries, the top score falls back to LeaderboardScoreToShow and the top rank
        // falls back to -1.
        int topRank_score = SingletonConfig<Arena>.Instance.LeaderboardEntries.Count >= 1 ? (int)SingletonConfig<Arena>.Instance.LeaderboardEntries[0].score : SingletonConfig<Arena>.Instance.LeaderboardScoreToShow;
        int topRank_rank = SingletonConfig<Arena>.Instance.LeaderboardEntries.Count >= 1 ? SingletonConfig<Arena>.Instance.LeaderboardEntries[0].rank : -1;

        // A longer reply is trimmed to the first numLeaderboardEntries rows.
        var showEntries = SingletonConfig<Arena>.Instance.LeaderboardEntries.Count <= numLeaderboardEntries ?
         SingletonConfig<Arena>.Instance.LeaderboardEntries :SingletonConfig<Arena>.Instance.LeaderboardEntries.GetRange(0, numLeaderboardEntries);

        //Destroy previous UI
        foreach (Transform child in leaderboardEntries.transform) {
            // Destroy takes effect at the end of the frame, so the child loop isn't disturbed. The
            // old rows stay under the container alongside the new ones until then.
            Destroy(child.gameObject);
        }

		//Add the "Show previous" button if the first leaderboard entry not at the top
        if (showEntries.Count > 0 && showEntries[0].rank > 0 && showMore) {
            // The previous-page button goes above the rows only when the first row isn't rank 0.
            var up = Instantiate(leaderboardUpButtonPrefab);
            up.transform.SetParent(leaderboardEntries.transform, false);
            var upButton = up.GetComponent<Button>();
            upButton.onClick.AddListener(() => {
                PreviousLeaderboardPage();
            });
        }


        var increment = 1;
        foreach (var entry in showEntries) {
            var go = Instantiate(leaderboardEntryPrefab);
            go.transform.SetParent(leaderboardEntries.transform, false);

            var UIItem = go.GetComponent<ArenaLeaderboardEntryUINew>();
            // Ranks arrive zero-based, so entry rank 0 is shown as "#1 :".
            var rank = entry.rank + 1;
            UIItem.playerRank.text = string.Format("#{0} :", rank);
            UIItem.playerName.text = entry.name;
            UIItem.score.text = entry.score.ToString();
            UIItem.SetCurrentPlayer(Singleton<Session>.Instance.PlayerId == entry.id, SingletonConfig<Arena>.Instance.GetPlayerTitle(entry.playerTitle));
            // The counter starts at 1, so the first row uses the odd colour and the second uses
            // the even one.
            UIItem.SetBGColour(increment%2 == 0);
            increment++;
        }

        //Add the "Show more" button if the last leaderboard entry isn't the last rank
        if (showEntries.Count > 0 && SingletonConfig<Arena>.Instance.MaxKnownRank > -1 && SingletonConfig<Arena>.Instance.LeaderboardRankToShow < SingletonConfig<Arena>.Instance.MaxKnownRank - numLeaderboardEntries &&
            showMore) {
            // With MaxKnownRank 95 and 10 rows per page, the next-page button is added only while
            // LeaderboardRankToShow is below 85.
            var down = Instantiate(leaderboardDownButtonPrefab);
            down.transform.SetParent(leaderboardEntries.transform, false);
            var downButton = down.GetComponent<Button>();
            downButton.onClick.AddListener(() => {
                NextLeaderboardPage();
            });
        }

        // The tier comes from the first row's score, or the fallback score, and is clamped to 0
        // when no tier matches.
        displayTier = SingletonConfig<Arena>.Instance.GetTierIndex(topRank_score);
        if (displayTier < 0) {
            displayTier = 0;
        }
        displayRank = topRank_rank;
    }

}
