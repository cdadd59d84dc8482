/*
 * Shows the rewards one client received from a quest, together with an animated fame bar.
 * GenerateUI fetches that client's rewards and starts the fame tween. The rewards are laid out and
 * revealed on the following Update. UpdateLevel, driven by the tween, redraws the level and fires
 * a progress event whenever the whole level changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class QuestRewardsReceivedUI : RewardsReceivedUI
{
    public RewardCollection rewardCollection;

    public TextMeshProUGUI FameLevel;
    public Image FameLevlBar;
    public float PerRewardDelay;
    public float RewardAppearTime;
    public AudioSource RewardAudio;

    /// <summary>
    /// Whole fame level from the last UpdateLevel call, seeded in GenerateUI from previousFame so
    /// that the first update at that value does not count as a level change.
    /// </summary>
    int PreviousLevelI;
    bool AddRewards;

    Dictionary<Reward.RewardType, int> GenericRewards;
    Dictionary<Card, int> CardRewards;
    Dictionary<FeederCard, int> FeederCardRewards;
    Dictionary<CraftingMaterial, int> CraftingMaterialRewards;


    public float previousFame { get; set; }
    public float newFame { get; set; }

    /// <summary>
    /// All four queries use the same single-client list, so rewards from other givers are left out.
    /// </summary>
    public override void GenerateUI(string client)
    {
        rewardCollection.Clear();

        AddRewards = true;

        GenericRewards = ReceivedRewardsManager.Instance.GetRewards(new List<string> { client });

        CardRewards = ReceivedRewardsManager.Instance.GetCardRewards(new List<string> { client });

        FeederCardRewards = ReceivedRewardsManager.Instance.GetFeederCardRewards(new List<string> { client });

        CraftingMaterialRewards = ReceivedRewardsManager.Instance.GetCraftingMaterialRewards(new List<string> { client });
        
        PreviousLevelI = (int)Mathf.Floor(previousFame);
        AnimateLevelUp(previousFame, newFame, 1.0f, 0.3f);
    }

    /// <summary>
    /// The reveal runs once for each GenerateUI, because the flag is cleared after the first pass.
    /// </summary>
    void Update()
    {
        if (AddRewards)
        {
            rewardCollection.Initialise(GenericRewards, null, FeederCardRewards, null, null, CraftingMaterialRewards, CardRewards, null, null, null, true, true, true);
            rewardCollection.Layout(false);
            rewardCollection.Reveal(RewardAppearTime, PerRewardDelay, RewardAudio, rewardCollection.transform, () => { });

            AddRewards = false;
        }
    }

    /// <summary>
    /// Shows the start value at once, then tweens after the delay, with iTween calling UpdateLevel
    /// by name for each interpolated value.
    /// </summary>
    public void AnimateLevelUp(float from, float to, float time, float delay)
    {
        UpdateLevel(from);

        iTween.ValueTo(gameObject, iTween.Hash(
            "from", from,
            "to", to,
            "easetype", iTween.EaseType.easeOutQuad,
            "time", time,
            "delay", delay,
            "onupdate", "UpdateLevel"
            ));
    }

    void UpdateLevel(float new_level)
    {
        int level = (int)Mathf.Floor(new_level);
        FameLevel.text = level.ToString();

        //do the max thing
        if (level > Session.Instance.Player.fameLevelCap + 1)
        {
            level = Session.Instance.Player.fameLevelCap + 1;
            FameLevel.text = "CM_MAXED".Localise();
        }

        // The integer part is the level and the rest fills the bar: 3.4 gives level 3 and a fill
        // of 0.4. Above the cap the level is clamped to cap + 1, so with cap 9 a value of 12.5
        // gives a fraction of 2.5.
        float levelled = new_level - level;
        FameLevlBar.fillAmount = levelled;

        //do we trigger something
        if (level != PreviousLevelI)
        {
            Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.FameLevel);        
        }

        //update the level so we can track the next time a level-up occurs
        PreviousLevelI = level;
    }
}
