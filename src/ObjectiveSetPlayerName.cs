using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveSetPlayerName : ObjectiveBase
{
    //---------------------------------------------------------
    public ObjectiveSetPlayerName()
    {
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            return "Set your nickname".Localise("QS_PLAYER_NAME");
        }
    }

    //---------------------------------------------------------
    public int OnSetPlayerName()
    {
        int overflow = this.AddProgress(1);

        return overflow;
    }

    //---------------------------------------------------------
    public override void Go()
    {
        PlayerProfileUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");
    }
}
