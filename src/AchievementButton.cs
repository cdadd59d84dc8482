/*
 * Shows one quest as an achievement row. Setting Quest fills the title, sums progress over every
 * objective component into a fill bar and rounded percentage, and shows the reward amount and type
 * sprite when a Reward component exists.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AchievementButton : MonoBehaviour
{

	public TextMeshProUGUI title;
	public Button button;
	public TextMeshProUGUI rewardAmount;
	public Image rewardIcon;
	public Image progressFill;
	public TextMeshProUGUI progressPercent;

	public Button collectButton;

	Quest quest;

	public Quest Quest
	{
		get
		{
			return quest;
		}
		set
		{
			quest = value;
			title.text = value.LocalisedQuestName;

			ObjectiveBase[] objectives = quest.GetComponents<ObjectiveBase>();
			int currentProgress = 0;
			int maxProgress = 0;
			foreach (ObjectiveBase objective in objectives)
			{
				currentProgress += objective.Progress;
				maxProgress += objective.quantity;
			}

			// For example, objectives at 3/5 and 2/5 give 5/10 = 0.5, shown as "50%".
			progressFill.fillAmount = (float)currentProgress / (float)maxProgress;
			progressPercent.text = ((int)Mathf.Round(progressFill.fillAmount * 100f)).ToString() + "%";

			Reward reward = quest.GetComponent<Reward>();
			if (reward)
			{
				rewardAmount.text = reward.GetReward().ToString();
				rewardIcon.sprite = SingletonConfig<Globals>.Instance.rewardUISprites[(int)reward.rewardType];
			}
		}
	}
}
