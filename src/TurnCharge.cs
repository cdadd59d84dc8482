/*
 * Counts turns: each completed action by the assigned ChargeCombatant adds one to the charge,
 * unless the last card played was a limit break.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

[AddComponentMenu("Card/TurnCharge")]
public class TurnCharge : Charge
{
    public enum EWhichCombatant
    {
        Caster,
        Target,
    }

    [JsonProperty("whichCombatant")]
    public EWhichCombatant WhichCombatant = EWhichCombatant.Caster;

    /// <summary>
    /// Assigned from outside through ChargeCombatant; while null, no action counts.
    /// </summary>
    private Combatant _ChargeCombatant;

    public TurnCharge()
    {
    }

    public Combatant ChargeCombatant
    {
        get
        {
            return _ChargeCombatant;
        }

        set
        {
            _ChargeCombatant = value;
        }
    }

    /// <summary>
    /// For example, EndValue 3 fills after three qualifying actions when no turn-speed effect
    /// scales them.
    /// </summary>
    public void OnActionComplete(Combatant action_performer)
    {
        if(action_performer != null && action_performer == _ChargeCombatant && action_performer.LastCardPlayedWasLimitBreak == false)
        {
            AddCharge(1.0f);
        }
    }

    public override string GetDurationTag()
    {
        return "TURNS_DURATION";
    }
}
