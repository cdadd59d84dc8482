/*
 * A config resource carrying a list of tag names, serialized to JSON as "names".
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[AdvancedInspector.AdvancedInspectorAttribute]
[DisallowMultipleComponent]
public class Tags : ConfigResource
{    
    [AdvancedInspector.Inspect]
    [JsonProperty("names")]
    public List<string> Names;
}
