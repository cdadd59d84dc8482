/*
 * Pairs a combatant with a score for display.
 */
using System.Linq;

public class CombatantScore
{
	public Combatant Combatant;
	public float Score;

	public CombatantScore(Combatant combatant, float score)
	{
		Combatant = combatant;
		Score = score;
	}

	public string GetInfo()
	{
		// With a combatant, prints the first character of its localised title and the score, for
		// example K:.46 for 0.456.
		if (Combatant)
			return string.Format("{0}:{1:#.##}", Combatant.Title.Localise().ToArray()[0], Score);
		return string.Format("{1:#.##}", "Card Targeting", Score);
	}
}
