/*
 * Fails the brag when an attacking, non-ability card resolves to a targeting mode that is not in
 * TargetingModes. A card's mode is derived rather than read directly: any splash effect makes it
 * Splash, and otherwise its primary effect's mode is used with Random counted as Single. Text keys
 * exist only for the Splash plus Multi pair and for Single.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;

public class UseOnlyTargetModeCardsBrag : BragBase {
    /// <summary>
    /// An empty list makes the first attacking card fail the brag.
    /// </summary>
    public List<Targeting.ETargetMode> TargetingModes = new List<Targeting.ETargetMode>();

    public UseOnlyTargetModeCardsBrag() : base() {
    }

    public override string TextTag {
        get {
            string result = "MISSING VALID TARGETING MODES";
            // Splash and Multi must both be present for the multi/splash key, and that pair wins
            // over Single. For example, [Single] gives BRAG_SINGLE_TARGET, [Multi, Splash, Single]
            // gives BRAG_MULTI_OR_SPLASH, and [Splash] alone gives the missing text.
            if (TargetingModes.Contains(Targeting.ETargetMode.Splash) &&
                TargetingModes.Contains(Targeting.ETargetMode.Multi)) {
                result = "BRAG_MULTI_OR_SPLASH";
            } else if (TargetingModes.Contains(Targeting.ETargetMode.Single)) {
                result = "BRAG_SINGLE_TARGET";
            }
            return result;
        }
    }

    public override string Description {
        get {
            string base_description = "MISSING VALID TARGETING MODES";
            if (TargetingModes.Contains(Targeting.ETargetMode.Splash) &&
                TargetingModes.Contains(Targeting.ETargetMode.Multi)) {
                base_description = "BRAG_OBJECTIVE_MULTI_OR_SPLASH";
            } else if (TargetingModes.Contains(Targeting.ETargetMode.Single)) {
                base_description = "BRAG_OBJECTIVE_SINGLE_TARGET";
            }
            return base_description.Localise();
        }
    }

    /// <summary>
    /// A splash effect anywhere in the cast effects outranks the primary effect. For example, a
    /// card whose primary effect targets Single but also casts Splash counts as Splash.
    /// </summary>
    Targeting.ETargetMode GetAugmentedTargetingModes(Card card) {
        if (card.GetEffectsToCast<CardEffectBase>().Any((x) => x.StatusEffectType == Card.ECardEffect.Splash)) {
            return Targeting.ETargetMode.Splash;
        }

        var primaryEffect = card.GetPrimaryEffect();
        if (primaryEffect != null) {
            if (primaryEffect.TargetMode == Targeting.ETargetMode.Random) {
                return Targeting.ETargetMode.Single;
            } else {
                return primaryEffect.TargetMode;
            }
        }

        // A card with no primary effect is treated as single-target.
        return Targeting.ETargetMode.Single;
    }

    /// <summary>
    /// Cards whose attack type is None are skipped, so defense cards can be used freely.
    /// </summary>
    public override void OnCardUsed(global::Card card) {
        if (this.Failed == false &&
            card.AbilityCard == false &&
            card.AttackType != global::Card.ECardAttackType.None) {
            var augmented_targeting_modes = GetAugmentedTargetingModes(card);
            if (!TargetingModes.Contains(augmented_targeting_modes)) {
                this.Failed = true;
            }
        }
    }
}
