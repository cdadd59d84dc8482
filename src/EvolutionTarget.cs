using System;
using Newtonsoft.Json;
using UnityEngine;

public class EvolutionTarget : ConfigResource
{
    public virtual void GetMinAndMaxEvoIncrease(ref int min_pct, ref int max_pct)
    { }

	public virtual string GetEvolveUpDescription(int min, int max)
    {
        // The virtual hook may overwrite min and max. The base version leaves the passed values
        // unchanged.
        GetMinAndMaxEvoIncrease(ref min, ref max);

        int base_force = 0;                 //0 as base for now, forcing an increase in evo level is disabled
        int boosted_force = max - min;      //rest goes to the variable

        // The localisation key is built from the runtime type name, so each subclass needs its own
        // key.
        return string.Format(("EVO_DUPES_BONUS_" + GetType().Name.ToUpper() + "_INCREASE").Localise(), base_force, boosted_force);
    }

    public virtual int GetEvolutionFinalResult(float intermediate_result, int level)
    {
        return (int)intermediate_result;
    }
}
