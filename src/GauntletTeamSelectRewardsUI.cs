/*
 * Fills a fixed pool of room reward panels from a floor's rewards, hiding panels beyond the
 * floor's room count; rooms beyond the pool size are not shown. It then sets the content rect's
 * height to the summed DisplayHeight of shown panels and centres it vertically in this object's
 * rect.
 */
using UnityEngine;

public class GauntletTeamSelectRewardsUI : MonoBehaviour
{
    [SerializeField] GauntletRoomRewardDisplay[] roomRewardDisplays;
    [SerializeField] RectTransform rewardContentRect;

    public void ShowRewards(GauntletFloorRewards floor, Card.ECardElement[] elements)
    {
        float height = 0f;
        for (int i = 0; i < roomRewardDisplays.Length; i++)
        {
            if (i < floor.roomRewards.Count)
            {
                roomRewardDisplays[i].gameObject.SetActive(true);
                roomRewardDisplays[i].ShowRewards(floor.roomRewards[i], i, elements);
                height += roomRewardDisplays[i].DisplayHeight;
            }
            else
            {
                roomRewardDisplays[i].gameObject.SetActive(false);
            }
        }

        RectTransform uiRect = transform as RectTransform;
        rewardContentRect.sizeDelta = new Vector2(rewardContentRect.sizeDelta.x, height);
        // The offset is half the height difference. For example, a 600-high rect with 400-high
        // content places the content at y = 100.
        rewardContentRect.localPosition = new Vector3(0f, (uiRect.sizeDelta.y - rewardContentRect.sizeDelta.y) * 0.5f, 0f);
    }
}
