/*
 * Pairs a config resource id with a runtime-only object reference. id is serialized by both Unity
 * and JSON, guid only by Unity, and the reference by neither, so the reference is empty until
 * assigned.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;

[Serializable]
[JsonObject(MemberSerialization.OptIn)]
public class RuntimeConfigResourceReference<REFERENCED_TYPE> where REFERENCED_TYPE : ConfigResource 
{
    [SerializeField]
    [HideInInspector]
    string guid;

    [SerializeField]
    [JsonProperty]
    [AdvancedInspector.ReadOnly]
    [HideInInspector]
    string id;

    REFERENCED_TYPE reference;

    public string Id
    {
        get
        {
            return id;
        }
    }

    [AdvancedInspector.Inspect]
    public REFERENCED_TYPE Reference
    {
        get
        {
            return reference;
        }
        set
        {
            reference = value;
        }
    }

}
