/*
 * Checks the chosen archetype's attack deck and fails the brag when it holds any defense card of
 * the configured DefenseType. The text tag and description follow that type.
 */
using UnityEngine;
using System.Linq;

public class WithoutDefenseTypeCardEquippedBrag : BragBase {
    public Card.ECardDefenseType DefenseType;

    public WithoutDefenseTypeCardEquippedBrag() : base() {
    }

    /// <summary>
    /// Only Shield and Heal are mapped. Any other DefenseType returns the fixed "MISSING DEFENSE
    /// TYPE" string.
    /// </summary>
    public override string TextTag {
        get {
            switch (DefenseType) {
                case Card.ECardDefenseType.Shield: return "BRAG_NO_SHIELD_EQUIPPED";
                case Card.ECardDefenseType.Heal: return "BRAG_NO_HEAL_EQUIPPED";
            }
            return "MISSING DEFENSE TYPE";
        }
    }

    public override string Description {
        get {
            switch (DefenseType) {
                case Card.ECardDefenseType.Shield: return "BRAG_OBJECTIVE_NO_SHIELD_EQUIPPED".Localise();
                case Card.ECardDefenseType.Heal: return "BRAG_OBJECTIVE_NO_HEAL_EQUIPPED".Localise();
            }
            // This fallback is returned without Localise, unlike the mapped description keys.
            return "MISSING DEFENSE TYPE";
        }
    }

    /// <summary>
    /// A null archetype or a null or empty deck leaves Failed unchanged. The guard on Failed means
    /// a later archetype choice cannot clear an earlier failure.
    /// </summary>
    public override void OnArchetypeChosen(Archetype archetype) {
        if (this.Failed == false &&
            archetype != null &&
            archetype.AttackDeck != null &&
            archetype.AttackDeck.Count > 0) {
            // For example, with DefenseType set to Shield, a deck holding only heal defense cards
            // passes, while a single shield card fails it.
            this.Failed = archetype.AttackDeck.Any(x => x.CardType == Card.ECardType.Defense && x.DefenseType == DefenseType);
        }
    }
}
