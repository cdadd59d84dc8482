using UnityEngine;
using Newtonsoft.Json;

[RequireComponent(typeof(CardTargeting))]
public class DestroyCard : DisableCard
{
	private Card TargetCard;
	
	private float DestructionProgress;
	
	public override void OnApply( GameObject target)
	{
		base.OnApply(target);
		
		TargetCard = target.GetComponent<Card>();
	}
	
	public override void OnFinished()
	{
		// Only a card still idle in the hand is discarded by its owner, has the base finish run and
		// has its object destroyed; in any other state the finish does nothing.
		if (TargetCard.CurrentState == Card.ECardState.Inactive)
		{
			
			if (TargetCard)
			{
				TargetCard.Owner.DiscardCard(TargetCard);
			}
		
			base.OnFinished();
			
			Destroy(TargetCard.gameObject);
		}
	}
	
	public void UpdateDestruction()
	{
		if (TargetCard && TargetCard.CardButton)
		{

			// The fade lasts one second of frame time: after 0.25 s the card alpha is 0.75, and
			// from 1 s on it stays clamped at 0.
			DestructionProgress += Time.deltaTime;
			
			float CardAlpha = Mathf.Clamp01(1.0f - DestructionProgress);
			
			TargetCard.CardButton.DesiredCardAlpha = CardAlpha;
			
			
			if (DestructionProgress >= 1.0f)
			{
			}

		}
	}
}
