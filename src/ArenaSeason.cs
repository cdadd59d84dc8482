/*
 * Timed configuration for an arena season: a title plus its weeks, exported with Id as id and
 * excluded from the config resource manager.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


[JsonObject(MemberSerialization.OptIn)]
public class ArenaSeason : TimedResource
{
    [JsonProperty]
    public string title;

    [JsonProperty("id")]
    private string JsonId { get { return Id; } }

    public override bool ExcludeFromConfigResourceManager { get { return true; } }

    /// <summary>
    /// Has no JsonProperty, so it is not written to JSON.
    /// </summary>
    public List<ArenaWeek> weeksDuration;


}
