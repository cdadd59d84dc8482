using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectivePitWinStreak : ObjectivePitFights
{
    //---------------------------------------------------------
    public ObjectivePitWinStreak()
    {
    }

    //---------------------------------------------------------
    public override int OnPitDefeat()
    {
        return 0;
    }

    //---------------------------------------------------------
    public override int OnPitVictory()
    {
        return 0;
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            return string.Format(("QS_PIT_WIN_STREAK").Localise(), this.quantity);
        }
    }
}
