/*
 * Fails the brag when a non-ability defense card of the configured DefenseType is played. The text
 * tag and description are picked from that type.
 */
using UnityEngine;

public class UseNoDefenseTypeCardBrag : BragBase {
    /// <summary>
    /// Only Shield and Heal have text. Any other value yields the fixed "MISSING DEFENSE TYPE"
    /// string.
    /// </summary>
    public Card.ECardDefenseType DefenseType;

    public UseNoDefenseTypeCardBrag() : base() {
    }

    public override string TextTag {
        get {
            switch (DefenseType) {
                case Card.ECardDefenseType.Shield: return "BRAG_NO_SHIELD";
                case Card.ECardDefenseType.Heal: return "BRAG_NO_HEAL";
            }
            // This fallback is returned as is, whereas the description keys go through Localise.
            return "MISSING DEFENSE TYPE";
        }
    }

    public override string Description {
        get {
            switch (DefenseType) {
                case Card.ECardDefenseType.Shield: return "BRAG_OBJECTIVE_NO_SHIELD".Localise();
                case Card.ECardDefenseType.Heal: return "BRAG_OBJECTIVE_NO_HEAL".Localise();
            }
            return "MISSING DEFENSE TYPE";
        }
    }

    /// <summary>
    /// For example, with DefenseType set to Heal, playing a shield card leaves the brag intact,
    /// while a heal card fails it.
    /// </summary>
    public override void OnCardUsed(Card card) {
        if (this.Failed == false &&
            card.AbilityCard == false &&
            card.CardType == Card.ECardType.Defense &&
            card.DefenseType == DefenseType) {
            this.Failed = true;
        }
    }
}
