/*
 * Builds a horizontal list with one GuildWarRewardUI per reward tier of the relevant event. It
 * then scrolls so the guild's own tier, or the first tier if the guild has none, is in view. Each
 * tier's Populate coroutine runs on this object. After the items are added, side padding is
 * adjusted to the canvas width and the layout is rebuilt at once. Finally, the container is
 * shifted so the chosen item is centred, clamped to the scrollable range.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

using static GuildWar;

public class GuildWarRewardsUI : MonoBehaviour
{
    public Transform rewardsContainer;
    public GameObject rewardPrefab;

    public Button backButton;
    public ScrollRect scroll;

    void OnDestroy()
    {
        //Set pointer to null
        if (SingletonConfig<GuildWarController>.Instance != null)
        {
            // Clears the controller's reference to this screen when it is destroyed, if the
            // controller still exists.
            SingletonConfig<GuildWarController>.Instance.RewardsUIInstance = null;
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        //Set up back button
        if (backButton != null)
        {
            backButton.onClick.RemoveAllListeners();
            backButton.onClick.AddListener(() => Destroy(gameObject));
        }

        GuildWarEvent eventController = SingletonConfig<GuildWarController>.Instance.GetRelevantEvent();

        // With no event, the back button still works but no tiers are shown.
        if (eventController == null)
        {
            Debug.LogError("Trying to show rewards and there's no event!");
            return;
        }

        GuildWarEventRewardsTier guildTier = SingletonConfig<GuildWarController>.Instance.GetGuildRewardsTier();

        int i = 0;
        RectTransform ensureVisibleTransform = null;
        foreach (GuildWarEventRewardsTier rewardsTier in eventController.RewardTiers)
        {
            GameObject rewardTieringInstance = Instantiate(rewardPrefab);
            rewardTieringInstance.transform.SetParent(rewardsContainer, false);
            GuildWarRewardUI rewardUI = rewardTieringInstance.GetComponent<GuildWarRewardUI>();
            rewardUI.RewardsTier = rewardsTier;
            rewardUI.ButtonActive = true;

            // These coroutines stop if this screen is destroyed, since they run on it.
            StartCoroutine(rewardUI.Populate());

            // If the guild's tier matches no listed tier, or there are no tiers, nothing is chosen
            // and no scrolling is done.
            if (guildTier == null)
            {
                if (i == 0)
                {
                    ensureVisibleTransform = rewardUI.transform as RectTransform;
                }
            }
            else
            {
                if (rewardsTier == guildTier)
                {
                    ensureVisibleTransform = rewardUI.transform as RectTransform;
                }
            }
            i++;
        }

        //Ensure current guild rewards visible
        if (ensureVisibleTransform)
        {
            RectTransform scrollRect = scroll.transform as RectTransform;
            RectTransform containerRect = this.rewardsContainer.transform as RectTransform;
            RectTransform uiCanvas = Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransform;

            //Adjust paddings to ensure min size
            int canvasWidth = 2048;
            // Half of the canvas width beyond 2048 goes to each side, in container units. A
            // 2248-wide canvas at scale 1 adds 100 on the left and 100 on the right; a narrower
            // canvas reduces the padding.
            int paddingNeeded = (int)((uiCanvas.rect.width - canvasWidth) / (2.0f * containerRect.localScale.x));
            LayoutGroup layoutGroup = containerRect.gameObject.GetComponent<LayoutGroup>();
            if (layoutGroup)
            {
                layoutGroup.padding.left += paddingNeeded;
                layoutGroup.padding.right += paddingNeeded;
            }

            //Force re-calculation of scrollbar positions
            LayoutRebuilder.ForceRebuildLayoutImmediate(containerRect);

            // Positions are in scaled units. maxBoundary is half of how much wider the scaled
            // container is than the viewport. For example, a container 3000 wide at scale 1 in a
            // 1000-wide viewport gives 1000, so an item at x 1400 is clamped to 1000 and the
            // container moves to -1000.
            float ensureVisiblePosition = ensureVisibleTransform.localPosition.x * containerRect.localScale.x;
            float maxBoundary = (containerRect.rect.width * containerRect.localScale.x - scrollRect.rect.width) / 2.0f;

            // A container narrower than the viewport cannot scroll, so it stays centred at 0.
            if (maxBoundary < 0)
            {
                maxBoundary = 0;
            }

            if (ensureVisiblePosition > maxBoundary)
            {
                ensureVisiblePosition = maxBoundary;
            }
            else if (ensureVisiblePosition < -maxBoundary)
            {
                ensureVisiblePosition = -maxBoundary;
            }

            Vector3 rectPosition = containerRect.localPosition;
            rectPosition.x = -ensureVisiblePosition;
            containerRect.localPosition = rectPosition;
        }
    }
}
