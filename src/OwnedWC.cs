/*
 * Shows a wildcard and how many of it the player owns. A caller sets numOwnedCards and card, then
 * calls Setup, which spawns the wildcard reward prefab under wildcardPosition and writes the
 * localized count.
 */
using UnityEngine;

public class OwnedWC : MonoBehaviour
{
    public int numOwnedCards { get; set; }
    public Wildcard card { get; set; }

    public Transform wildcardPosition;
    public TMPro.TextMeshProUGUI ownedCardsText;

    // Start is called before the first frame update
    public void Start()
    {
        // -1 and null mark the slot as unset, and Setup does nothing until both are assigned.
        numOwnedCards = -1;
        card = null;
    }

    public void Setup()
    {
        if (numOwnedCards > -1 && card != null)
        {
            GameObject rewardObject = Instantiate(SingletonConfig<Globals>.Instance.wildcardRewardUIPrefab);
            rewardObject.GetComponentInChildren<WildcardButton>().Card = card;
            // With false, the prefab keeps its local layout relative to the new parent.
            rewardObject.transform.SetParent(wildcardPosition, false);

            RewardUI rewardUi = rewardObject.GetComponent<RewardUI>();
            if (rewardUi) { rewardUi.SetQuantityActive(false); }

            ownedCardsText.text = string.Format("CRAFTING_WC_OWNED".Localise(), numOwnedCards);
        }
    }
}
