/*
 * Fails the brag once the reported elapsed turn count reaches NumberOfTurns. With NumberOfTurns of
 * 5, a call with 4 keeps it alive and a call with 5 fails it.
 */
using UnityEngine;

public class WithinTurnsBrag : BragBase {
    /// <summary>
    /// With the default of 0, any call with zero or more turns fails the brag.
    /// </summary>
    public int NumberOfTurns = 0;

    public WithinTurnsBrag() : base() {
    }

    public override string Description {
        get { return string.Format("BRAG_OBJECTIVE_TURNS".Localise(), this.NumberOfTurns); }
    }

    public override string BattleLogText {
        // Passing the literal "{0}" and "{1}" keeps those placeholders in the result for a later
        // Format call, while NumberOfTurns fills {2}.
        get { return string.Format("BRAG_TURNS".Localise(), "{0}", "{1}", this.NumberOfTurns); }
    }

    public override void OnTurnsElapsed(int turns) {
        if (!this.Failed && turns >= NumberOfTurns) {
            this.Failed = true;
        }
    }
}
