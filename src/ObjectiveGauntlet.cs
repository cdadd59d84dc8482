/*
 * Abstract base for objectives tied to a gauntlet floor; the floor flag and floor index are both
 * serialized to JSON.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using UnityEngine;


public abstract class ObjectiveGauntlet : ObjectiveBase
{
    [JsonProperty]
    public bool specificFloor;
    /// <summary>
    /// Zero-based; the wave subclass displays floor + 1.
    /// </summary>
    [Inspect("IsSpecificLevel")]
    [JsonProperty]
    public int floor;

    //---------------------------------------------------------
    protected ObjectiveGauntlet()
    {
    }

    //---------------------------------------------------------
    public bool IsSpecificFloor()
    {
        return this.specificFloor;
    }
}
