using AdvancedInspector;
using Newtonsoft.Json;
using System;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectivePitPoints : ObjectivePitFights
{
    //---------------------------------------------------------
    public ObjectivePitPoints()
    {
    }

    //---------------------------------------------------------
    public override int OnPitVictory()
    {
        int overflow = this.AddProgress(Arena.Instance.PlayerScore - this.Progress);
        return overflow;
    }

    //---------------------------------------------------------
    public override int OnPitDefeat()
    {
        int overflow = this.AddProgress(Arena.Instance.PlayerScore - this.Progress); //we'll always get progress for the difference between the player score and whatever has been added as progress already
        return overflow;
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            return string.Format("Reach {0} points in the Arena".Localise("QS_ARENA_POINTS"), this.quantity);
        }
    }
}
