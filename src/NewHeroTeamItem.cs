/*
 * Wraps a HeroCollectionItem as a team slot, which holds the slot's archetype. Refresh switches
 * between the hero details and an empty placeholder. ToggleDeck cycles the hero's attack deck and
 * shows its number one-based.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class NewHeroTeamItem : MonoBehaviour
{
    public HeroCollectionItem HeroDetails;
	public GameObject HeroDetailContent;
	public GameObject Buttons;
	public GameObject EmptyItems;
	public Button EditDeckButton;
	public Button HeroDetailsButton;
    public TextMeshProUGUI deckNumber;
    
    public Archetype Archetype {
		get {
			return HeroDetails.Archetype;
		}
	}

    public int Index;
    public bool HideButtons;
       
    public void ToggleDeck()
    {
        int currentAttackDeck = Archetype.AttackDeckIndex;
        // The index wraps around: with 3 decks, index 2 goes to 0. This needs a hero with at least
        // one deck, since a modulo by zero throws.
        int nextDeck = (currentAttackDeck + 1) % Archetype.Decks.Count;
        bool bDeckChange = SingletonConfig<CardManager>.Instance.SetAttackDeck(Archetype, nextDeck);
        if (bDeckChange)
        {
            // The label changes only when CardManager accepts the new deck.
            this.deckNumber.text = string.Format("{0}", nextDeck + 1);
        }
    }

	public void SetArchetype(Archetype archetype)
	{
		HeroDetails.Archetype = archetype;
		Refresh();
	}

    public void RateAgainstElements(System.Collections.Generic.List<Card.ECardElement> elements)
    {
        HeroDetails.RateAgainstElements(elements);
    }

    public void Refresh()
    {
        if (Archetype)
		{
			EmptyItems.SetActive(false);
			HeroDetailContent.SetActive(true);
			HeroDetails.Refresh();

			if(HideButtons)
			{
				Buttons.SetActive(false);
			}
			else
			{
				Buttons.SetActive(true);
			}

            // The deck index is shown one-based, so index 0 reads "1".
            deckNumber.text = string.Format("{0}", Archetype.AttackDeckIndex + 1);
        }
		else
		{
			EmptyItems.SetActive(true);
			HeroDetailContent.SetActive(false);
			Buttons.SetActive(false);
		}
    }
}
