using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The AI's rating of one card in hand: its effects' score, a score per target and the best
/// pairing.
/// </summary>
public class CardScore
{
	/// <summary>
	/// The scores of the combatants the card's primary effect can target.
	/// </summary>
	public class Effect
	{
		public List<CombatantScore> CombatantScores = new List<CombatantScore>();
	}

	public Card Card;
	public float Score;
	public float BestScore;
	public Effect EffectScore = new Effect();

	public CardScore(CombatantAI ai, Card card)
	{
		Card = card;
	}

	/// <summary>
	/// Score is the sum of the card's effects' AI scores, and each potential target gets that
	/// score. A limit break is left out until its charge is full, as CombatantAI.SelectCard asks; a
	/// disabled card is left out, as CombatantAI.Update counts it unplayable.
	/// </summary>
	public void ComputeScore()
	{
		Score = 0.0f;
		BestScore = 0.0f;
		EffectScore.CombatantScores.Clear();
		Charge charge = Card.GetComponent<Charge>();
		if (Card.IsDisabled() || Card.LimitBreak && charge && charge.Value < 1.0f)
		{
			return;
		}
		foreach (CardEffectBase effect in Card.GetEffectsToCast<CardEffectBase>())
		{
			Score += effect.GetAIScore();
		}
		Targeting targeting = Card.GetPrimaryEffect();
		if (!targeting || !Card.Owner)
		{
			return;
		}
		foreach (Combatant combatant in targeting.GetPotentialCombatantTargets(Card.Owner))
		{
			EffectScore.CombatantScores.Add(new CombatantScore(combatant, Score));
			BestScore = Score;
		}
	}

	public float GetModifiedBestScore()
	{
		return BestScore;
	}

	/// <summary>
	/// Picks a target at random, weighted by each pairing's final score.
	/// </summary>
	public AIAction GetWeightedBestAction()
	{
		List<AIAction> actions = new List<AIAction>();
		float total = 0.0f;
		foreach (CombatantScore combatant_score in EffectScore.CombatantScores)
		{
			AIAction action = new AIAction(Card, combatant_score.Combatant, Score, combatant_score.Score);
			actions.Add(action);
			total += action.FinalScore;
		}
		if (actions.Count == 0)
		{
			return null;
		}
		float pick = Random.value * total;
		foreach (AIAction action in actions)
		{
			pick -= action.FinalScore;
			if (pick <= 0.00001f)
			{
				return action;
			}
		}
		return actions[actions.Count - 1];
	}

	public string GetInfo()
	{
		string info = string.Format("{0}: {1:0.##} best {2:0.##}", Card ? Card.Title.Localise() : "?", Score, GetModifiedBestScore());
		foreach (CombatantScore combatant_score in EffectScore.CombatantScores)
		{
			info += "\n  " + combatant_score.GetInfo();
		}
		return info;
	}
}
