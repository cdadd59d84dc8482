/*
 * Describes an asset by bundle name, asset name and guid, and loads it from an asset bundle on
 * request with a reference count. Reference holds an object assigned directly, while
 * loadedReference holds what Load fetched. Loaders poll Finished and IsLoaded to tell success from
 * failure. Each successful Load adds a count and each Unload removes one; the bundle is released
 * when the count returns to zero.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using AssetBundles;
using Newtonsoft.Json;

[Serializable]
[JsonObject(MemberSerialization.OptIn)]
public class OnDemandReference<REFERENCED_TYPE, LOADED_TYPE> : IOnDemandReference 
    where REFERENCED_TYPE : UnityEngine.Object 
    where LOADED_TYPE : UnityEngine.Object 
{
    [SerializeField]
    [HideInInspector]
    [JsonProperty]
    protected string guid;

    [SerializeField]
    [HideInInspector]
    [JsonProperty]
    protected string name;

    [SerializeField]
    [HideInInspector]
    [JsonProperty]
    protected string assetBundleName;

    /// <summary>
    /// The directly assigned object, kept apart from the loaded asset and left out of the JSON
    /// opt-in.
    /// </summary>
    REFERENCED_TYPE reference;


    [AdvancedInspector.Inspect]
    [AdvancedInspector.ReadOnly]
    LOADED_TYPE loadedReference;
    /// <summary>
    /// Counts Load calls not yet matched by an Unload.
    /// </summary>
    int refCount;

    bool finished;

    public void Reset()
    {
        name = string.Empty;
        guid = string.Empty;
        assetBundleName = string.Empty;
    }

    public string GUID
    {
        get
        {
            return guid;
        }
    }

    public string Name
    {
        get
        {
            return name;
        }
    }

    public string AssetBundleName
    {
        get
        {
            return assetBundleName;
        }
    }

    public LOADED_TYPE GetReference()
    {
        return loadedReference;
    }

    public void SetReference(LOADED_TYPE r)
    {
        loadedReference = r;
    }

    public bool IsLoaded
    {
        get
        {
            return (loadedReference != null);
        }
    }

    public bool IsNull
    {
        get
        {
            // OnDemandReferenceLoader treats this as nothing to load and counts the item as done
            // without starting a coroutine.
            return ((assetBundleName == null || assetBundleName == string.Empty) && (guid == null || guid == string.Empty));
        }
    }

    public bool Finished
    {
        get
        {
            return finished;	
        }
    }

    public override string ToString()
    {
        string name = Reference == null ? "None" : Reference.name;
        if (Reference == null && assetBundleName == string.Empty && this.name == string.Empty)
        {
            return "None";
        }

        string details = string.Format("{1}:{2}", name, assetBundleName, this.name);

        return details;
    }

    public Color GetInspectorColor()
    {
        UnityEngine.Object reference = Reference;
        // In play mode the loaded asset takes precedence over a direct reference when choosing the
        // colour.
        if (Application.isPlaying && loadedReference != null)
        {
            reference = loadedReference;
        }

        if (reference == null)
        {
            if ((assetBundleName != string.Empty || this.name != string.Empty))
            {
                // name was set but no resource was loaded
                return new Color(.4f, .3f, .3f, 1f);
            }

            // nothing set
            return new Color(.3f, .3f, .3f, 1f);
        }

        if (assetBundleName == string.Empty || this.name == string.Empty)
        {
            // resource referenced directly on this component
            return new Color(.4f, .3f, .3f, 1f);
        }

        // has asset and name info and a valid resource
        return new Color(.3f, .4f, .3f, 1f);
    }

    [AdvancedInspector.Inspect]
    [AdvancedInspector.Background(1f, .5f, 0f)]
    public virtual REFERENCED_TYPE Reference
    {
        get
        {
            return reference;
        }
        set
        {
            // Assigning a direct reference discards any loaded asset, so IsLoaded becomes false.
            loadedReference = null;
            reference = value;
        }
    }

    public IEnumerator Load(MonoBehaviour parent)
    {
        finished = false;
        // The count goes up even when the asset is already loaded, so every Load that succeeds
        // needs a matching Unload.
        refCount++;
		
        if (loadedReference != null)
        {
            finished = true;
            yield break;
        }

        AssetBundleLoadAssetOperation request = null;
        request = AssetBundleManager.LoadAssetAsync(assetBundleName, name, typeof(LOADED_TYPE));

        if (request == null)
        {
            // No request could be made. Unload undoes the increment above, and Finished with no
            // asset is read as failure.
            Unload();
            finished = true;
            yield break;
        }

        yield return request;

        loadedReference = request.GetAsset<LOADED_TYPE>();

        if (loadedReference == null)
        {
            Unload();
        }

        // finished is set last, so pollers never see Finished while loadedReference is still
        // pending.
        finished = true;
    }

    public void Unload(bool destroy = true)
    {
        // Calls past zero are ignored, so the count never goes negative.
        if (refCount == 0)
        {
            return;
        }

        refCount--;

        if (refCount <= 0)
        {
            // When the last holder is gone, the bundle is released and both references are
            // cleared, including a directly assigned Reference.
            AssetBundleManager.UnloadAssetBundle(assetBundleName, destroy);
            loadedReference = null;
            reference = null;
        }
    }
}
