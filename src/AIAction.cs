/// <summary>
/// Pairs a card and a target with their scores; FinalScore multiplies the two.
/// </summary>
public class AIAction
{
	public Card Card;
	public Combatant Target;
	public float CardScore;
	public float TargetScore;

	public AIAction(Card card, Combatant target, float card_score, float target_score)
	{
		Card = card;
		Target = target;
		CardScore = card_score;
		TargetScore = target_score;
	}

	public float FinalScore
	{
		get
		{
			// For example, a card score of 0.5 and a target score of 0.8 give 0.4.
			return CardScore * TargetScore;
		}
	}
}
