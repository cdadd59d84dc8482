#if RIPTIDE
using AdvancedInspector;
using Newtonsoft.Json;
using System;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif


public class ObjectiveRequestBoostersGuild : ObjectiveBase
{
    [JsonProperty]
    public bool specificElement = false;
    [JsonProperty]
    public Card.ECardElement element;

    //---------------------------------------------------------
    public ObjectiveRequestBoostersGuild()
    {
    }

    //---------------------------------------------------------
    public override string Description
    {
        get
        {
            if(specificElement)
            {
                return String.Format("QS_REQUEST_BOOSTER_OF_ELEMENT".Localise(), ("ELEMENT_" + element.ToString().ToUpper()).Localise(), quantity);
            }
            else
            {
                return String.Format("QS_REQUEST_BOOSTER".Localise(), quantity);
            }
        }
    }

    //---------------------------------------------------------
    public int OnRequestBoostersGuild(Card.ECardElement element)
    {
        if (!specificElement || element == this.element)
        {
            int overflow = this.AddProgress(1);
            return overflow;
        }

        return 0;
    }

    //---------------------------------------------------------
    public override void Go()
    {
        WorldMap.Instance.GoToMainMap();
        FrontEnd.Instance.OnLocationTapped(6);
    }
}
#endif
