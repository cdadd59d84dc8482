/*
 * Shows one arena tier row in Start from whichever of RewardTier and SeasonTier was assigned
 * beforehand. The reward tier supplies the badge and minimum score, and the season tier supplies
 * the tier name, an optional title and the first basic reward's icon and amount.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ArenaRewardTierUI : MonoBehaviour
{

    public GameObject tierInfoPanel;
    public Image tierBadge;
    public TextMeshProUGUI tierScore;

    public GameObject seasonScorePanel;
    public TextMeshProUGUI seasonScore;

    public GameObject noRewards;
    public GameObject rewardsPanel;

    public GameObject titlePanel;
    public TextMeshProUGUI title;
    public Image rewardIcon;
    public TextMeshProUGUI rewardValue;

    public ArenaRewardTier RewardTier { get; set;}
    public ArenaSeasonTier SeasonTier { get; set;}
    // Use this for initialization
    public void Start()
    {
        // RewardTier alone shows the tier info and the no-rewards panel. SeasonTier alone shows
        // the season score and the rewards. Both together show the tier info and the rewards.
        tierInfoPanel.SetActive(RewardTier != null);
        seasonScorePanel.SetActive(RewardTier == null && SeasonTier != null);
        noRewards.SetActive(RewardTier != null && SeasonTier == null);
        rewardsPanel.SetActive(SeasonTier != null);
        if (RewardTier != null)
        {        
            tierBadge.sprite = RewardTier.tierBadge;
            tierScore.text = string.Format("{0}+", RewardTier.minScore);
        }
        if (SeasonTier != null)
        {
            seasonScore.text = SeasonTier.GetTierName();
            titlePanel.SetActive(SeasonTier.HasPlayerArenaTitle());
            title.text = SeasonTier.HasPlayerArenaTitle() ? SeasonTier.playerArenaTitle.GetTitle() : string.Empty;
            // Only the first basic reward is shown. If there is none, the icon keeps its current
            // sprite and the amount is blank.
            var reward = SeasonTier.rewards.Find(x => x.IsBasicReward());
            if (reward != null) {
                // The icon is looked up by casting the reward type to int, so rewardUISprites must
                // follow that enum's order.
                rewardIcon.sprite = SingletonConfig<Globals>.Instance.rewardUISprites[(int)reward.basicReward.rewardType];
            }
            rewardValue.text =  reward != null ? reward.basicReward.baseAmountOffset.ToString() : string.Empty;
        }

    }
}
