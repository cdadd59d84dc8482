/*
 * Shows one quest as a list button. Setting Quest fills the title, icon, colours and progress bar.
 * A complete quest shows the button and hides the arrow, and an incomplete one does the reverse.
 * Update refreshes the bar when the quest reports DirtyProgress. Awake registers newAlert with an
 * ActivationController, which LateUpdate evaluates each frame.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class QuestButton : MonoBehaviour
{
	public TextMeshProUGUI title;

	public Image icon;

	public Button button;
    public Image arrow;
    public GameObject newAlert;
    public Image BG;
    public Image progress;
    public Color completeColor;
    public Color normalColor;
    public Color completeIconColor;
    public Color normalIconColor;


    private Quest quest;
    private ActivationController Activation;
		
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
    
            // When the quest has no icon, the image keeps its previous sprite.
            var spriteResource = quest.Icon;
            if (spriteResource)
            {
                icon.sprite = spriteResource;
            }

            if (quest.Complete)
            {
                button.gameObject.SetActive(true);
                arrow.gameObject.SetActive(false);	
                BG.color = completeColor;
                icon.color = completeIconColor;



            }
            else
            {
                button.gameObject.SetActive(false);
                arrow.gameObject.SetActive(true);
                BG.color = normalColor;
                icon.color = normalIconColor;
            }
            progress.fillAmount = quest.Progress;
        }
	}

    void Awake()
    {
        Activation = new ActivationController();
        Activation.Add(newAlert, () =>
        {
            // The alert shows only for a quest that is assigned, incomplete and not yet seen.
            return quest != null && !quest.Complete && !quest.Seen;
        }, false);
    }

    private void Update()
    {
        // Quest must be assigned before the first Update, because quest is read here without a
        // null check.
        if (quest.DirtyProgress)
        {
            
            progress.fillAmount = quest.Progress;
        }
    }

    void LateUpdate ()
    {
		Activation.Update();
	}

}
