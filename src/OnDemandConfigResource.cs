/*
 * Extends the on-demand GameObject reference with an id and a stored type name, and refuses
 * references that lack a ConfigResource component. Initialise fills the inherited bundle fields
 * together with these two.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;

[Serializable]
public class OnDemandConfigResource : OnDemandReference<GameObject, GameObject>
{
    [SerializeField]
    [HideInInspector]
    [JsonProperty]
    protected string id;

    /// <summary>
    /// Holds the assembly-qualified type name written by the Type overload of Initialise; it is
    /// resolved again on every read of Type.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    [JsonProperty]
    protected string resourceType;

    public string Id
    {
        get
        {
            return id;
        }
    }

    [AdvancedInspector.Inspect]
    public Type Type
    {
        // Type.GetType returns null when the stored name cannot be resolved.
        get
        {
            // don't store type at runtime to save memory
            return Type.GetType(resourceType);
        }
    }

    [AdvancedInspector.Inspect]
    public override GameObject Reference
    {
        get
        {
            return base.Reference;
        }
        set
        {
            // An invalid value is logged and dropped, so the previous reference and its loaded
            // asset are kept.
            if (value.GetComponent<ConfigResource>() == null)
            {
                Debug.LogError("[OnDemandConfigResource] Trying to reference something that's not a config resource - aborting");
                return;
            }

            base.Reference = value;
        }
    }

    public void Initialise(string new_name, string asset_bundle_name, string new_guid, string new_id, string new_type)
    {
        name = new_name;
        assetBundleName = asset_bundle_name;
        guid = new_guid;
        id = new_id;
        resourceType = new_type;
    }

    public void Initialise(string new_name, string asset_bundle_name, string new_guid, string new_id, Type new_type)
    {
        // new_type must not be null; its AssemblyQualifiedName is what the Type property later
        // resolves.
        Initialise(new_name,asset_bundle_name, new_guid, new_id, new_type.AssemblyQualifiedName);
    }
}
