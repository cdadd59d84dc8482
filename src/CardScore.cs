using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The AI's rating of one card in hand: its effects' score, a score per target and the best
/// pairing.
/// </summary>
public class CardScore
{
	public class Effect
	{
		public List<CombatantScore> CombatantScores = new List<CombatantScore>();
	}

	public Card Card;
	public float Score;
	public float BestScore;
	public Effect EffectScore = new Effect();

	private CombatantAI AI;

	public CardScore(CombatantAI ai, Card card)
	{
		AI = ai;
		Card = card;
	}

	public void ComputeScore()
	{
		Score = 0.0f;
		BestScore = 0.0f;
		EffectScore.CombatantScores.Clear();
		// A limit break is playable only once its charge is full, and then outranks the rest of the hand.
		Charge charge = Card ? Card.GetComponent<Charge>() : null;
		if (!Card || Card.IsDisabled() || Card.CurrentState != Card.ECardState.Inactive || Card.LimitBreak && (!charge || charge.Value < 1.0f))
		{
			return;
		}
		foreach (CardEffectBase effect in Card.GetEffectsToCast<CardEffectBase>())
		{
			Score += effect.GetAIScore() * (Card.LimitBreak ? 2.0f : 1.0f);
		}
		Targeting targeting = Card.GetPrimaryEffect();
		if (!targeting || !Card.Owner)
		{
			return;
		}
		foreach (Combatant combatant in targeting.GetPotentialCombatantTargets(Card.Owner))
		{
			HealthComponent health = combatant ? combatant.GetComponent<HealthComponent>() : null;
			if (!health || !health.IsAlive())
			{
				continue;
			}
			float missing = 1.0f - Mathf.Clamp01(health.HealthPercent);
			// Weaker enemies and more hurt allies score higher; healthy allies keep a floor for buffs.
			float score = combatant.Faction != Card.Owner.Faction ? 1.0f + missing : 0.1f + missing;
			EffectScore.CombatantScores.Add(new CombatantScore(combatant, score));
			BestScore = Mathf.Max(BestScore, Score * score);
		}
	}

	public float GetModifiedBestScore()
	{
		// Aggression raises attacks and lowers everything else.
		float aggression = AI ? AI.AggressionModifier : 0.0f;
		float factor = Card && Card.CardType == Card.ECardType.Attack ? 1.0f + aggression : 1.0f - aggression;
		return Mathf.Max(0.0f, BestScore * factor);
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
