/*
 * Objective completed by joining a guild: each join adds one, and Go returns to the main map and
 * taps a fixed location index.
 */
using Newtonsoft.Json;
using UnityEngine;

public class ObjectiveJoinAGuild : ObjectiveBase
{
    public override string Description
    {
        get
        {
            return string.Format("QUEST_BE_IN_A_GUILD_OBJECTIVE").Localise();
        }
    }

    public int OnJoinGuild()
    {
        return AddProgress(1);
    }

    public override void Go()
    {
        WorldMap.Instance.GoToMainMap();
        FrontEnd.Instance.OnLocationTapped(6);
    }
}
