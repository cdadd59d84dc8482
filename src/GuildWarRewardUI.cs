/*
 * Shows one reward tier as a title, size text and its best reward, with taps optionally opening
 * the rewards wheel. Callers set RewardsTier and ButtonActive, then run Populate as a coroutine.
 * It must be a coroutine because an on-demand card reward has to be loaded before it can be
 * instantiated. Card rewards are shown through InstantiateCard as maxed-out card buttons; other
 * rewards use their own reward object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class GuildWarRewardUI : MonoBehaviour
{
    public TextMeshProUGUI tierName;
    public TextMeshProUGUI tierSize;
    public GameObject topPrizePosition;

    public GuildWarEventRewardsTier RewardsTier { get; set; }
    public bool ButtonActive { get; set; }

    public Button button;

    /// <summary>
    /// With no RewardsTier, only the outer button's listeners are reset.
    /// </summary>
    public IEnumerator Populate()
    {
        if (RewardsTier)
        {
            tierName.text = RewardsTier.GetTierTitle();
            tierSize.text = RewardsTier.GetTierSizeString();

            //Delete all children of reward position
            foreach (Transform t in topPrizePosition.transform)
            {
                // Previous reward objects are cleared, so repeated calls show a single best
                // reward.
                Destroy(t.gameObject);
            }
            
            //Load best reward
            RewardContainer bestReward = RewardsTier.GetBestReward();

            GameObject go;
            if (bestReward.type == RewardContainerType.OnDemandCard)
            {
                // Waits here until the card asset has loaded.
                yield return bestReward.onDemandCard.Load(this);
                go = InstantiateCard(bestReward.onDemandCard.GetReference(), topPrizePosition.transform);
            }
            else if (bestReward.type == RewardContainerType.Card)
            {
                go = InstantiateCard(bestReward.card.gameObject, topPrizePosition.transform);
            }
            else
            {
                go = bestReward.CreateRewardGO(true, true);
                go.transform.SetParent(topPrizePosition.transform, false);
                go.transform.localPosition = Vector3.zero;
            }

            // Listeners are cleared before adding, so repeated Populate calls do not stack
            // handlers. With ButtonActive false, the reward cannot be tapped.
            Button go_button = go != null ? go.GetComponentInChildren<Button>() : null;
            if (go_button)
            {
                go_button.onClick.RemoveAllListeners();

                if (ButtonActive)
                {
                    go_button.onClick.AddListener(() => {
                        ShowRewardsWheel();
                    });
                }
            }
        }
        if (button)
        {
            button.onClick.RemoveAllListeners();
            if (ButtonActive)
            {
                button.onClick.AddListener(() => {
                    ShowRewardsWheel();
                });
            }
        }
    }

    /// <summary>
    /// Wraps a copy of reference in a new card button, shows it at maximum level and hides direct
    /// children that carry Targeting. If the card button prefab lacks CardButtonNew, the button is
    /// returned unparented and empty.
    /// </summary>
    GameObject InstantiateCard(GameObject reference, Transform parent)
    {
        GameObject CardButton = Instantiate(SingletonConfig<Globals>.Instance.cardPrefab);
        CardButtonNew cardButtonComponent = CardButton.GetComponent<CardButtonNew>();
        if (cardButtonComponent)
        {
            cardButtonComponent.transform.SetParent(parent, false);
            cardButtonComponent.transform.localPosition = Vector3.zero;

            GameObject card = GameObject.Instantiate<GameObject>(reference);
            card.GetComponent<Card>().SetAllMaxedOut();
      
            foreach (Transform child in card.transform)
            {
                if (child.GetComponent<Targeting>() != null)
                {
                    child.gameObject.SetActive(false);
                }
            }
            
            card.transform.SetParent(cardButtonComponent.transform, false);
            Card cardScript = card.GetComponent<Card>();
            cardButtonComponent.SetCard(cardScript);
        }

        return CardButton;
    }

    /// <summary>
    /// The wheel receives the same tier shown here.
    /// </summary>
    private void ShowRewardsWheel()
    {
        GameObject currentEventUI = SingletonConfig<GuildWarController>.Instance.InstantiateRewardWheelUI();
        if (currentEventUI)
        {
            var detailsUI = currentEventUI.GetComponent<GuildWarRewardWheelUI>();
            detailsUI.RewardsTier = RewardsTier;
            detailsUI.Populate();
        }
    }
}
