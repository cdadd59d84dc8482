/*
 * Shows one daily quest in a list, with its name, icon, progress bar and the one action that fits
 * its state: go, collect, or a collected mark. Assigning Quest sets all of these at once. Update
 * then keeps the bar in step with progress, and LateUpdate shows or hides the new-quest alert.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DailyQuestButton : MonoBehaviour {

	public TextMeshProUGUI title;
	public Image icon;
	public Button button;
	public Button collectButton;
	public Button goButton;
	public Image collectedIcon;
	public GameObject newAlert;
	public Image BG;
	public Color selectedColor;
	public Color normalColor;
	public Color selectedIconColor;
	public Color normalIconColor;
	public Image progress;

	private Quest quest;
	private ActivationController Activation;

	public bool RewardCollected { get; set; }
	/// <summary>
	/// The setter reads RewardCollected only once, so RewardCollected must be set before Quest is
	/// assigned, or the collected state will not show until Quest is assigned again.
	/// </summary>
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

			Sprite sprite = quest.Icon;
			if (sprite)
			{
				this.icon.sprite = sprite;
			}

			if (RewardCollected)
			{
				progress.fillAmount = 1.0f;
				collectButton.gameObject.SetActive(false);
				goButton.gameObject.SetActive(false);
				collectedIcon.gameObject.SetActive(true);
			}
			else
			{
				progress.fillAmount = quest.Progress;
				if (quest.Complete)
				{
					collectButton.gameObject.SetActive(true);
					goButton.gameObject.SetActive(false);
					collectedIcon.gameObject.SetActive(false);
				}
				else
				{
					// When the quest is not done, the go button is shown unless its subcategory is
					// CompleteAll.
					goButton.gameObject.SetActive(!quest.questSubcategory.Equals(Quest.ESubcategory.CompleteAll));
					collectButton.gameObject.SetActive(false);
					collectedIcon.gameObject.SetActive(false);
				}
			}
		}
	}

    void Awake()
    {
        Activation = new ActivationController();
        // The alert shows only for an assigned quest that is neither collected, complete nor seen;
        // ActivationController checks this condition every LateUpdate.
        Activation.Add(newAlert, () => { return quest != null && !RewardCollected && !quest.Complete && !quest.Seen; }, false);
    }

    // Update is called once per frame
    void Update () {
		// Reads quest with no null check, so Quest must be assigned before the first frame.
		if (quest.DirtyProgress)
		{
			progress.fillAmount = quest.Progress;
		}
	}

    void LateUpdate()
    {
        Activation.Update();
    }

    public void SetSelected(bool selected)
	{
		BG.color = selected ? selectedColor : normalColor;
		icon.color = selected ? selectedIconColor : normalIconColor;
	}
}
