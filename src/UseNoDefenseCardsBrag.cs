/*
 * Fails the brag the first time a non-ability defense card that heals or shields is played. Once
 * Failed is set, later cards are not examined.
 */
using UnityEngine;

public class UseNoDefenseCardsBrag : BragBase {
    public UseNoDefenseCardsBrag() : base() {
    }

    public override string TextTag {
        get { return "BRAG_NO_HEAL_SHIELD"; }
    }

    public override string Description {
        get { return "BRAG_OBJECTIVE_NO_HEAL_SHIELD".Localise(); }
    }

    /// <summary>
    /// Ability cards and cards that are not defense cards are ignored, so attacks never fail this
    /// brag.
    /// </summary>
    public override void OnCardUsed(Card card) {
        if (this.Failed == false &&
            card.AbilityCard == false &&
            card.CardType == Card.ECardType.Defense) {
            if (card.DefenseType == Card.ECardDefenseType.Heal || card.DefenseType == Card.ECardDefenseType.Shield) {
                this.Failed = true;
            }
        }
    }
}
