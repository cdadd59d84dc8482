/*
 * Drives an AI-controlled combatant's card play each frame. Update refills the hand and waits
 * while the performer is acting or only disabled cards remain. Once the game manager reports the
 * combatant ready, it scores the hand through ComputeCardScores and the per-card CardScore
 * objects, sets the combatant's target and passes the chosen card to a UseCard message receiver.
 * The CardScores dictionary persists across frames: entries for cards no longer Inactive are
 * pruned before each scoring pass, and the picked card's entry is removed. SelectCard supplies a
 * uniform random pick among playable cards when scoring gives nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CombatantAI : MonoBehaviour
{
    private void Awake()
    {
        this.AutoUseTrait = true;
        this.AggressionModifier = 0f;
    }

    private void Start()
    {
        // Both fields are set up here rather than in Awake, so they exist before the first Update
        // runs.
        this.Combatant = base.GetComponent<Combatant>();
        this.CardScores = new Dictionary<Card, CardScore>();
    }

    public float AggressionModifier { get; set; }

    public bool AutoUseTrait { get; set; }

    private void Update()
    {
        // With nothing in play the hand is topped up every frame before any decision is made.
        if (this.Combatant.CardInPlay == null)
        {
            this.Combatant.RefillHand();
        }

        if (this.Combatant == null)
        {
            this.Combatant = base.GetComponent<Combatant>();
            Debug.LogError(string.Format("AI with null Combatant {0} {1} [{2}]", this, this.Combatant,
                Singleton<DungeonFlow>.Instance.GameMode));
        }

        // check for a null performer.
        if (this.Combatant != null &&
            this.Combatant.Performer == null)
        {
            Debug.LogError(string.Format("AI with null Performer {0} {1} [{2}]", this, this.Combatant,
                Singleton<DungeonFlow>.Instance.GameMode));
        }

        // While the performer is animating an action the AI neither thinks nor plays, so a card is
        // never queued on top of a running action.
        if (this.Combatant.Performer && this.Combatant.Performer.IsPerformingAction())
        {
            return;
        }

        // Only Inactive cards count as the playable hand. If disabled cards are at least as many
        // as non-limit-break cards, the AI waits. For example, 3 inactive cards with 1 limit break
        // and 2 disabled gives 2 >= 2 and returns. An empty hand gives 0 >= 0 and also returns.
        if (Game.Instance.IsCombatantReadyToPlayCard(this.Combatant))
        {
            List<Card> hand = base.GetComponentsInChildren<Card>().ToList();
            hand.RemoveAll(x => x.CurrentState != Card.ECardState.Inactive);

            int disabledCards = 0;
            int nonLimitBreakCards = 0;
            for (int index = 0; index < hand.Count; index++)
            {
                if (hand[index].IsDisabled())
                {
                    disabledCards++;
                }

                if (!hand[index].LimitBreak)
                {
                    nonLimitBreakCards++;
                }
            }

            if (disabledCards >= nonLimitBreakCards)
            {
                return;
            }
        }

        ArchetypeAbilityPlayCard[] playCardArchetypeAbilities = this.Combatant.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
        foreach (ArchetypeAbilityPlayCard abilityPlayCard in playCardArchetypeAbilities)
        {
            // Any OnAllyDead play-card ability with a non-negative level and an assigned target
            // stops all card choice for this frame.
            if (abilityPlayCard.Ability.Level >= 0 && abilityPlayCard.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead)
            {
                if (abilityPlayCard.target != null)
                {
                    // Save the final Deathrattle action for later use
                    return;
                }
            }
        }

        // This second readiness check passes true to the game manager and is the one that decides
        // whether a card is chosen and sent. When it fails, the else branch runs instead.
        if (!Singleton<GameFlow>.Instance.DebugActions && Game.Instance.GameManager.IsCombatantReadyToPlayCard(Combatant, true))
        {
            // do the thinkging
            if (this.ChosenCard == null)
            {
                ComputeCardScores();
                
                // Until the named onboarding step is completed, scores are still computed but
                // ignored, and the first Inactive card in child order is played, giving a fixed
                // enemy card order.
                if (!SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("FixEnemyCardOrder"))
                {
                    List<Card> hand = Combatant.GetComponentsInChildren<Card>().ToList();
                    hand.RemoveAll(x => x.CurrentState != Card.ECardState.Inactive);
                    if (hand.Count > 0)
                    {
                        ChosenCard = hand[0];
                    }
                }
                else
                {
                    if (this.Combatant.UI && Singleton<GameFlow>.Instance.DebugAIScoring)
                    {
                        this.Combatant.UI.AIInfo.text = this.GetCardScoreInfo();
                    }


                    // See if there's any valid card scores.
                    // If there are, select a card at random, weighting
                    // the choice by the score
                    float totalScore = 0;
                    // A total of zero or less means no card scored above zero, which sends the
                    // choice to the random fallback below.
                    foreach (CardScore score in CardScores.Values)
                    {
                        totalScore += ScaleScore(score.GetModifiedBestScore());
                    }

                    if (totalScore > 0)
                    {
                        // Picks the card with the highest modified best score. The comparison is
                        // strictly greater, so on a tie the first card enumerated wins. Starting
                        // at -1 lets a score of 0 still be chosen.
                        bool selectBestScore = true;
                        CardScore bestScore = null;

                        if (selectBestScore)
                        {
                            float bestScoreValue = -1.0f;
                            foreach (CardScore score in CardScores.Values)
                            {
                                if (score.GetModifiedBestScore() > bestScoreValue)
                                {
                                    bestScore = score;
                                    bestScoreValue = score.GetModifiedBestScore();
                                }
                            }
                        }
                        else
                        {
                            // choose a weighted random.
                            float randomScore = totalScore * UnityEngine.Random.value;
                            foreach (CardScore score in CardScores.Values)
                            {
                                if (score.GetModifiedBestScore() > 0)
                                {
                                    randomScore -= ScaleScore(score.GetModifiedBestScore());
                                    if (randomScore <= 0.00001f)
                                    {
                                        bestScore = score;
                                        break;
                                    }
                                }
                            }
                        }

                        if (bestScore != null)
                        {
                            // The winning CardScore decides both the card and the target through
                            // its weighted best action. That card may differ from the key it was
                            // stored under.
                            AIAction action = bestScore.GetWeightedBestAction();
                            if (action != null)
                            {
                                Combatant.TargetCombatant = action.Target;
                                ChosenCard = action.Card;
                            }
                            else
                            {
                                Debug.LogError("Thing with best score has no action!");
                            }
                        }

                        // Scoring produced no card, so a random enemy becomes the target and
                        // SelectCard picks any playable card.
                        if (!this.ChosenCard)
                        {
                            // If we didn't choose a card, this is a bug - force a random card choice
                            Debug.LogError(this.Combatant + " AI failed to select a card");
                            List<Combatant> enemyCombatants = Game.Instance.GetEnemies(this.Combatant.Faction);

                            // select a nonzero target if we have some. They might have died.
                            if (enemyCombatants.Count > 0)
                            {
                                this.Combatant.TargetCombatant = enemyCombatants[UnityEngine.Random.Range(0, enemyCombatants.Count)];
                            }

                            ChosenCard = SelectCard();
                        }

                        // always select the sunshine? (Whut? With the zeropower in there?)
                        if (this.ChosenCard && this.ChosenCard.CardType == Card.ECardType.TraitShort && !SingletonConfig<Onboarding.OnboardingManager>.Instance.HasCompleted("AlwaysTargetSunshine"))
                        {
                            this.Combatant.TargetCombatant = Game.Instance.GetEnemies(Faction.Prisoners)[0];
                        }
                    }
                    else
                    {
                        List<Combatant> enemyCombatants = Game.Instance.GetEnemies(this.Combatant.Faction);

                        // select a nonzero target if we have some. They might have died.
                        if (enemyCombatants.Count > 0)
                        {
                            this.Combatant.TargetCombatant = enemyCombatants[UnityEngine.Random.Range(0, enemyCombatants.Count)];
                        }

                        ChosenCard = SelectCard();
                    }
                }

                if (this.ChosenCard)
                {
                    // Removing the entry makes the next scoring pass build a fresh CardScore for
                    // this card if it comes back to the hand.
                    this.CardScores.Remove(ChosenCard);

                    // If no target has been set yet, one is drawn at random from the primary
                    // effect's potential targets. When that list is empty, no target is set.
                    if (this.Combatant.TargetCombatant == null)
                    {
                        Targeting targeting = this.ChosenCard.GetPrimaryEffect();
                        if (targeting)
                        {
                            List<Combatant> targetData = targeting.GetPotentialCombatantTargets(this.Combatant);
                            if (targetData.Count > 0)
                            {
                                this.Combatant.TargetCombatant = targetData[UnityEngine.Random.Range(0, targetData.Count)];
                            }
                        }
                    }

                    // The timeline preview is shown when the card is chosen, which can be several
                    // frames before it is played.
                    if (Game.Instance.TimeLineUI)
                    {
                        Game.Instance.GameManager.PreviewCardTiming(this.Combatant);
                        Game.Instance.TimeLineUI.OnAIChoseCard();
                    }
                }
            }

            string useCardMethodName = "UseCard";
            // With a timeline UI, the card is sent only once the timeline is ready. Until then
            // ChosenCard stays set and is retried each frame. Without a timeline it is sent in the
            // same frame it is chosen.
            if (Game.Instance.TimeLineUI)
            {
                if (Game.Instance.TimeLineUI.IsReadyForAIToPlay())
                {
                    // SendMessage calls a method named UseCard on the components of this
                    // GameObject. ChosenCard is cleared afterwards, so the next ready frame starts
                    // a new choice.
                    this.SendMessage(useCardMethodName, this.ChosenCard);
                    this.ChosenCard = null;
                }
            }
            else
            {
                this.SendMessage(useCardMethodName, this.ChosenCard);
                this.ChosenCard = null;
            }
        }
        else
        {
            // this combatant is not ready to select a card
            // reset the AI
            this.ThinkingTime = 0f;
        }
    }

    public static float ScaleScore(float score)
    {
        return score;
    }

    private Card SelectCard(Card c)
    {
        List<Card> cardsInHand = this.Combatant.GetComponentsInChildren<Card>().ToList();
        foreach (var i in cardsInHand)
        {
            if (c.Id == i.Id)
            {
                return i;
            }
        }
        return null;
    }

    public void ComputeCardScores()
    {
        List<Card> erase = new List<Card>();
        // Stale keys are collected first and removed afterwards, because removing from a
        // Dictionary while enumerating it throws.
        foreach (var x in CardScores)
        {
            if (!x.Key)
            {
                erase.Add(x.Key);
            }

            if (x.Key.CurrentState != Card.ECardState.Inactive)
            {
                erase.Add(x.Key);
            }
        }
        foreach (var x in erase)
        {
            CardScores.Remove(x);
        }

        // Each Inactive card gets a CardScore the first time it is seen. Every such card is then
        // rescored, so existing entries are updated rather than rebuilt.
        List<Card> hand = this.Combatant.GetComponentsInChildren<Card>().ToList();
        hand.RemoveAll(x => x.CurrentState != Card.ECardState.Inactive);

        for (int index = 0; index < hand.Count; index++)
        {
            Card card = hand[index];
            if (!CardScores.ContainsKey(card))
            {
                CardScore cs = new CardScore(this, card);
                CardScores.Add(card, cs);
            }
            CardScores[card].ComputeScore();
        }

        // Normalize the card scores.  This is useful because it a) allows a common
        // dynamic range for scores (since our current score system is arbitrary),
        // and b) We need to know the Max possible damage a card/card set can give,
        //  which we need for GetWeightedBestAction on the CardScore to do the proper
        // damage / kill compare scaling.

        // Normalize each card type seperately so that, for example, offensive and defensive 
        // abilities remian compatible.

        // Technically this isn't neccessary if in getweighted action we found the max damage possible 
        // by any combatant. But then we'd be checking the same value a lot and it feels wastefully slow.

        for (int ind = 0; ind < (int)Card.ECardType.Count; ind++)
        {
            Card.ECardType cardtype = (Card.ECardType)ind;
            switch (cardtype)
            {
                case Card.ECardType.TraitShort:
                    // get the max of all the current enabled cards of the same type
                    float maxScore = 0.0f;
                    for (int cardIndex = 0; cardIndex < hand.Count; cardIndex++)
                    {
                        Card card = hand[cardIndex];
                        if (!card.LimitBreak)
                        {
                            if (card.CardType == cardtype)
                            {
                                // If we've flagged it unusable or unknown, skip it
                                if (CardScores.ContainsKey(card))
                                {
                                    if (CardScores[card].BestScore > maxScore)
                                    {
                                        maxScore = CardScores[card].BestScore; // divide by this later
                                    }
                                }
                            }
                        }
                    }

                    // Scales each TraitShort best score by the largest one so the top card becomes
                    // 1. For example, best scores 4 and 2 give a normalizer of 0.25 and results of
                    // 1.0 and 0.5. A maximum of 0 leaves all scores unchanged.
                    if (maxScore > 0)
                    {
                        float normalizer = 1.0f / maxScore; // We multiple many times, so compute once
                                                            // do the normalizing
                        for (int cardIndex = 0; cardIndex < hand.Count; cardIndex++)
                        {
                            Card card = hand[cardIndex];
                            if (!card.LimitBreak)
                            {
                                if (card.CardType == cardtype)
                                {
                                    // If we've flagged it unusable or unknown, skip it
                                    if (CardScores.ContainsKey(card))
                                    {
                                        CardScores[card].BestScore *= normalizer;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Builds one AIAction per card and combatant-score pair, but only for cards whose overall
    /// Score, not BestScore, is above zero.
    /// </summary>
    public List<AIAction> GatherScores()
    {
        List<AIAction> scores = new List<AIAction>();

        foreach (CardScore cardScore in CardScores.Values)
        {
            foreach (CombatantScore cScore in cardScore.EffectScore.CombatantScores)
            {
                if (cardScore.Score > 0.0f)
                {
                    scores.Add(new AIAction(cardScore.Card, cScore.Combatant, cardScore.Score, cScore.Score));
                }
            }
        }

        return scores;
    }
    public Card SelectCard()
    {
        List<Card> cardsInHand = this.Combatant.GetComponentsInChildren<Card>().ToList();
        // A card is kept only if it has no Charge, or its Charge is at least 1, and it is Inactive
        // and IsDisabled() returns false.
        cardsInHand = cardsInHand.FindAll(x => (x.GetComponent<Charge>() == null || x.GetComponent<Charge>().Value >= 1.0f) && !x.IsDisabled() && x.CurrentState == Card.ECardState.Inactive);
        if (cardsInHand.Count > 0)
        {
            // Random.value is in [0,1], so cardIndex is in [0, count]. It is decremented once per
            // card until it reaches 0 or less. For example, with 3 cards and a value of 0.5,
            // cardIndex starts at 1.5, drops to 0.5 and then to -0.5, so the second card is
            // picked. A value of exactly 1 gives 3.0, which selects the third card.
            float cardIndex = UnityEngine.Random.value * cardsInHand.Count;
            Card selectedCard = null;
            foreach (Card card in cardsInHand)
            {
                cardIndex--;

                if (cardIndex <= 0)
                {
                    selectedCard = card;
                    break;
                }
            }
            return selectedCard;
        }
        else
        {
            return null;
        }
    }

    public string GetCardScoreInfo()
    {
        // Joins each card's score description with blank lines between them. Update shows the
        // result on the combatant UI when AI score debugging is on.
        string info = string.Empty;

        foreach (CardScore cardScore in CardScores.Values)
        {
            info += cardScore.GetInfo() + "\n\n";
        }

        return info;
    }

    private Combatant Combatant;
    /// <summary>
    /// Keyed by card instance and kept across frames, so a card's CardScore object is reused
    /// between scoring passes until it is pruned or played.
    /// </summary>
    private Dictionary<Card, CardScore> CardScores;
    private float ThinkingTime;
    /// <summary>
    /// Public and kept across frames. A non-null value means a card has been chosen and is waiting
    /// to be sent as UseCard.
    /// </summary>
    public Card ChosenCard;
}
