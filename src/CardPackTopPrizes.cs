/*
 * Cycles through a card pack's best cards in a frame on the details face. The StoreItem setter
 * resolves the shop's best-item ids to loaded Card components. Enabling starts a coroutine that
 * shows each card for three seconds, flips it, then replaces it with the next one, wrapping around
 * the list. Disabling hides the frame, destroys the shown card and stops the coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CardPackTopPrizes : MonoBehaviour
{
	[SerializeField]
	private GameObject cardFrame;

	private List<Card> bestItems;

	private Coroutine cycleCards = null;

	private GameObject cardButton;

	public StoreItem StoreItem
	{
		set
		{
			List<string> bestItems = SingletonConfig<Shop>.Instance.GetBestItems(value.Id);
			if (bestItems.Count == 0)
			{
				// Unity destroys the component later in the frame, so the setter still runs on and
				// leaves an empty list.
				UnityEngine.Object.Destroy(this);
			}
			this.bestItems = new List<Card>();
			foreach (string item in bestItems)
			{
				OnDemandConfigResource onDemandResource = SingletonConfig<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(item);
				// Ids with no on-demand resource are dropped.
				if (onDemandResource != null)
				{
					this.bestItems.Add(onDemandResource.GetReference().GetComponent<Card>());
				}
			}
		}
	}

	private void OnEnable()
	{
		cardFrame.SetActive(bestItems.Count > 0);
		if (bestItems.Count > 0)
		{
			cycleCards = StartCoroutine(CycleCards());
		}
	}

	private void OnDisable()
	{
		cardFrame.SetActive(false);
		if (cardButton != null)
		{
			UnityEngine.Object.Destroy(cardButton);
		}
		if (cycleCards != null)
		{
			StopCoroutine(cycleCards);
		}
	}

	private IEnumerator CycleCards()
	{
		int index = 0;
		while (true)
		{
			// The modulo wraps the cycle, e.g. with 3 cards index 4 shows the second card.
			cardButton = RewardCollection.CreateCardGO(bestItems[index % bestItems.Count], Card.ECardRarity.Common, true, true, 1);
			cardButton.transform.SetParent(cardFrame.transform, false);
			yield return new WaitForSeconds(3f);
			cardButton.GetComponentInChildren<CardButtonNew>(true).RotateTo(180f, 0f, false);
			yield return new WaitForSeconds(CardButtonNew.FLIP_TIME);
			yield return new WaitForEndOfFrame();
			UnityEngine.Object.Destroy(cardButton);
			index++;
		}
	}
}
