/*
 * Card effect that on apply only stores the targeted card's Card component, without running the
 * base OnApply.
 */
using UnityEngine;

[RequireComponent(typeof(CardTargeting))]
[AddComponentMenu("Card/Effects/DeckEffectors/HideCard")]
public class HideCard : DisableCard 
{
	
	private Card TargetCard;


	public override void OnApply( GameObject target)
	{

		TargetCard = target.GetComponent<Card>();
	}
	

	
	public void UpdateDestruction()
	{
		if (TargetCard && TargetCard.CardButton)
		{
		}
	}
}
