using AdvancedInspector;
using Newtonsoft.Json;
using System;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveReachGauntletWave : ObjectiveGauntlet
{
    public ObjectiveReachGauntletWave()
    {
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            if (this.quantity > 1)
            {
                return string.Format("Beat {0} waves of enemies in floor {1} of the Gauntlet.".Localise("QS_GAUNTLET_WAVES"), quantity, this.floor + 1);
            }
            else
            {
                return string.Format("Beat a wave of enemies in floor {0} of the Gauntlet.".Localise("QS_GAUNTLET_WAVE"), this.floor + 1);
            }
        }
    }

    //---------------------------------------------------------
    public int OnBeatGauntletWave(int wave, int gauntlet_floor)
    {
        if (gauntlet_floor == this.floor)
        {
            int overflow = this.AddProgress(wave - this.Progress);
            return overflow;
        }

        return 0;
    }

    //---------------------------------------------------------
    public override void Go()
    {
        FrontEnd.Instance.OnLocationTapped(2);
    }
}
