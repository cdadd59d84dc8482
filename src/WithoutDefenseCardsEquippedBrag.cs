/*
 * Checks the attack deck of the chosen archetype and fails the brag if any defense card in it
 * heals or shields.
 */
using UnityEngine;
using System.Linq;

public class WithoutDefenseCardsEquippedBrag : BragBase {
    public WithoutDefenseCardsEquippedBrag() : base() {
    }

    public override string TextTag {
        get { return "BRAG_NO_HEAL_SHIELD_EQUIPPED"; }
    }

    public override string Description {
        get { return "BRAG_OBJECTIVE_NO_HEAL_SHIELD_EQUIPPED".Localise(); }
    }

    /// <summary>
    /// A null archetype or a null or empty deck leaves Failed unchanged. Because the check runs
    /// only while Failed is false, assigning the Any result can set Failed but never clears it.
    /// </summary>
    public override void OnArchetypeChosen(Archetype archetype) {
        if (this.Failed == false &&
            archetype != null &&
            archetype.AttackDeck != null &&
            archetype.AttackDeck.Count > 0) {
            this.Failed = archetype.AttackDeck.Any(x => x.CardType == Card.ECardType.Defense && (
                x.DefenseType == Card.ECardDefenseType.Heal ||
                x.DefenseType == Card.ECardDefenseType.Shield));
        }
    }
}
