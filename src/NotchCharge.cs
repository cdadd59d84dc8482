/*
 * A charge that advances one notch per call and can be emptied; EndValue is the number of notches.
 */
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Timeline;

public class NotchCharge : Charge
{

    public NotchCharge()
    {
    }

    public void AdvanceNotches()
    {
        Advance();
    }

    public void Advance()
    {
        AddCharge(1.0f);
    }

    public void ResetValue()
    {
        // Empties the counter through the Value setter; EndValue is kept.
        Value = 0.0f;
    }

    public override string GetDurationTag()
    {
        return "NOTCHES_DURATION";
    }
}
