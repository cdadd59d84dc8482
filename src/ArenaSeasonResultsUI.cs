/*
 * Shows the player's result for the previous arena season and loads that season's leaderboard.
 * Initialise fills the badge, rank, tier name, score and reward from Arena's LastSeasonInfo. It
 * then pushes the connecting overlay and zooms the leaderboard to the top for PlayerEventId.
 * Update pops the overlay once LeaderboardEntries is non-null.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ArenaSeasonResultsUI : MonoBehaviour
{

    public Image tierBadge;
    public TextMeshProUGUI rank;
    public TextMeshProUGUI tierName;
    public TextMeshProUGUI score;

    public GameObject noRewardsPanel;
    public GameObject rewardsPanel;
    public TextMeshProUGUI title;
    public Image rewardIcon;
    public TextMeshProUGUI rewardValue;

    public ArenaLeaderboardUI leaderboard;

    private bool leaderboardPopulated = false;

    public void Initialise() {
        var playerPromoted = SingletonConfig<Arena>.Instance.LastSeasonInfo.inSeason;
        // A season tier is looked up only when the player was in the season and a season tier id
        // was recorded. Otherwise the score-based tier supplies the name.
        var seasonTier = playerPromoted && SingletonConfig<Arena>.Instance.LastSeasonInfo.seasonTier != null ? SingletonConfig<Arena>.Instance.GetSeasonTier(SingletonConfig<Arena>.Instance.LastSeasonInfo.seasonTier) : null;
        var endRankTier = SingletonConfig<Arena>.Instance.GetTier(SingletonConfig<Arena>.Instance.LastSeasonInfo.score);

        tierBadge.sprite = endRankTier.tierBadge;

        if (playerPromoted)
        {
            rank.gameObject.SetActive(true);
            // The stored rank is zero-based, so 0 is shown as "#1".
            rank.text = string.Format("#{0}", (SingletonConfig<Arena>.Instance.LastSeasonInfo.rank + 1).ToString());
            
        } else {
            rank.gameObject.SetActive(false);
        }

        tierName.text = seasonTier != null ? seasonTier.GetTierName() : endRankTier.GetTierName();
        score.text = SingletonConfig<Arena>.Instance.LastSeasonInfo.score.ToString();


        rewardsPanel.SetActive(playerPromoted);
        noRewardsPanel.SetActive(!playerPromoted);
        // When the player was in the season but no season tier was found, the rewards panel is
        // shown with its texts left as they were.
        if (playerPromoted && seasonTier != null)
        {
            title.text = seasonTier.HasPlayerArenaTitle() ? seasonTier.playerArenaTitle.GetTitle() : string.Empty;
            var reward = seasonTier.rewards.Find(x => x.IsBasicReward());
            if (reward != null) {
                rewardIcon.sprite = SingletonConfig<Globals>.Instance.rewardUISprites[(int)reward.basicReward.rewardType];
            }
            rewardValue.text =  reward != null ? reward.basicReward.baseAmountOffset.ToString() : string.Empty;
        }

        Singleton<ConnectingUI>.Instance.Push();
        leaderboard.ZoomToTop(SingletonConfig<Arena>.Instance.PlayerEventId);
    }

    void Update() 
    {
        // The flag makes the overlay pop only once, matching the single Push in Initialise.
        if (SingletonConfig<Arena>.Instance.LeaderboardEntries != null && !leaderboardPopulated) {
            leaderboardPopulated = true;
            Singleton<ConnectingUI>.Instance.Pop();
        }
    }
}
