/*
 * Builds the ranked rewards screen. It shows the player's rank or an unranked label, creates one
 * RankedRewardUI for each entry in Rewards, and marks the row whose index equals the player's tier
 * as current. It then pads and scrolls the horizontal list so that row sits in view, or the first
 * row when there is no tier. Rank and Tier read the Pit singleton on every access and return -1
 * when the data they need is missing. Assign Rewards before Start runs.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

class RankedRewardsUI : MonoBehaviour
{
	public TextMeshProUGUI currentRank;
	public TextMeshProUGUI unranked;
	public Image rankIcon;
	public Transform milestoneContainer;
	public Transform milestoneContentContainer;
	public GameObject milestonePrefab;
	public Button backButton;
	public Button dimmerButton;
	public ScrollRect scroll;
	public RectTransform frameRect;

    public List<RankedReward> Rewards { get; set; }

    /// <summary>
    /// Returns -1 when there is no Pit, no current event or no ranked rewards. Otherwise it returns
    /// the tier index for the player's rank, which Start compares against list positions.
    /// </summary>
    private int Tier
    {
        get
        {
            if (SingletonConfig<Pit>.Instance && SingletonConfig<Pit>.Instance.CurrentEvent && SingletonConfig<Pit>.Instance.CurrentEvent.RankedRewards)
            {
                return SingletonConfig<Pit>.Instance.CurrentEvent.RankedRewards.GetTierForRank(SingletonConfig<Pit>.Instance.Rank);
            }

            return -1;
        }
    }

    public int Rank
    {
        get
        {
            if (SingletonConfig<Pit>.Instance)
            {
                return SingletonConfig<Pit>.Instance.Rank;
            }

            return -1;
        }
    }

	void Update()
	{

	}

	void Refresh()
	{
	}

	void Start()
	{
		//set rank variables
		if (Rank == -1)
		{
			currentRank.gameObject.SetActive(false);
			rankIcon.gameObject.SetActive(false);
			unranked.gameObject.SetActive(true);
		}
		else
		{
			currentRank.gameObject.SetActive(true);
			rankIcon.gameObject.SetActive(true);
			unranked.gameObject.SetActive(false);

			currentRank.text = SingletonConfig<Pit>.Instance.RankString;
		}

        // Read once, so every row is compared against the same value.
        int tier = Tier;

		//populate rewards
		RectTransform scrollToRect = null;
		for (int i = 0; i < Rewards.Count; ++i)
		{
			RankedReward milestone = Rewards[i];

			GameObject milestoneGO = UnityEngine.Object.Instantiate(milestonePrefab) as GameObject;
			milestoneGO.transform.SetParent(milestoneContainer, false);
			RankedRewardUI milestoneUI = milestoneGO.GetComponent<RankedRewardUI>();
			milestoneUI.MilestoneReward = milestone;
            // When tier is -1, no row is marked current.
            milestoneUI.isCurrent = (i == tier);

			milestoneUI.Populate();

			if (tier == -1)
			{
				if (i == 0)
				{
					scrollToRect = milestoneUI.transform as RectTransform;
				}
			}
			else if (i == tier)
			{
				scrollToRect = milestoneUI.transform as RectTransform;
			}
		}

		//auto scroll to milestone
		if (scrollToRect)
		{
			RectTransform scrollRect = scroll.transform as RectTransform;
			RectTransform containerRect = milestoneContentContainer.transform as RectTransform;
			
			// scale distance from center to right by half the missing display width. the scaling factor 2 is needed
			// because the HLG elements are already scaled by Singleton<FrontEnd>.Instance.FrontEndCanvas's scaling factor,
			// so there's an additional factor needed to correct that
			
			RectTransform FrontEndRect = Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransform;
			// The extra padding is based on how far the canvas width differs from 2048, divided by
			// twice the container scale. For example, a canvas 2560 wide at scale 1 gives (2560 -
			// 2048) / 2 = 256 on each side. A narrower canvas gives negative padding.
			int extraSpace = (int)((FrontEndRect.rect.width - 2048) / (2 * containerRect.transform.localScale.x));

			var content = containerRect.gameObject.GetComponent<LayoutGroup>();
			if (content != null)
			{							
			    content.padding.left += extraSpace;
			    content.padding.right += extraSpace;
			}

			// The layout is rebuilt immediately, so the container width and the child positions
			// reflect the new padding before they are measured below.
			LayoutRebuilder.ForceRebuildLayoutImmediate(containerRect);

			var size = frameRect.sizeDelta;
			// The frame is made 10 units wider than the milestone container.
			size.x = (milestoneContainer.transform as RectTransform).sizeDelta.x + 10f;
			frameRect.sizeDelta = size;

			float scrollPos = scrollToRect.localPosition.x * containerRect.localScale.x;
			
			// leftClamp is half the amount by which the scaled content is wider than the viewport.
			// For example, content 3000 wide at scale 1 in a 2000-wide viewport gives 500, so the
			// offset is kept between -500 and 500. Content narrower than the viewport clamps to 0
			// and stays centred.
			float leftClamp = (containerRect.rect.width * containerRect.transform.localScale.x - scrollRect.rect.width) / 2;
			if (leftClamp < 0)
			{
				leftClamp = 0;
			}
			
			if (scrollPos > leftClamp)
			{
				scrollPos = leftClamp;
			}
			else if (scrollPos < -leftClamp)
			{
				scrollPos = -leftClamp;
			}

			Vector3 pos = containerRect.localPosition;
			// Moving the container by the negative of the target's offset brings the target toward
			// the middle of the view.
			pos.x = -scrollPos;
			containerRect.localPosition = pos;
		}

		Refresh();
	}
}
