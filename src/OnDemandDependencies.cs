/*
 * Holds a serialized name-to-sprite map, loads the sprites' assets in one coroutine before use,
 * and looks entries up by name. Load polls an OnDemandReferenceLoader once per frame. On failure
 * it sets LoadingError and sends "DownloadFailed" to the Session's StateMachine.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using AssetBundles;

public class OnDemandDependencies : MonoBehaviour
{
    [SerializeField]
    OnDemandSpriteMapping onDemandSprites;

    public bool LoadingError
    {
        get;
        private set;
    }

    void Awake()
    {
        LoadingError = false;
    }

    [Serializable]
    class OnDemandSpriteMapping : AdvancedInspector.UDictionary<string, OnDemandSprite> { };

    public IEnumerator Load()
    {
        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

        // Only sprites with no loaded asset are queued. If none are, HasLoaded is already true
        // after loader.Load and the loop below is skipped.
        foreach (OnDemandSprite r in onDemandSprites.Values)
        {
            if (r.GetReference() == null)
            {
                loader.AddReference(r);
            }
        }

        loader.Load();

        while (!loader.HasLoaded)
        {
            // Update returns false as soon as any sprite has finished without an asset, and that
            // ends the coroutine.
            if (loader.Update())
            {
                if (loader.HasLoaded)
                {
                    break;
                }

                yield return new WaitForEndOfFrame();
            }
            else
            {
                LoadingError = true;
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                yield break;
            }
        }
    }

    public void Unload()
    {
        // Every sprite is released; a sprite that was never loaded has a zero count, so its Unload
        // returns at once.
        foreach (OnDemandSprite r in onDemandSprites.Values)
        {
            r.Unload();
        }
    }

    // get reference by string name
    public T Get<T>(string name) where T : class
    {
        // Keys are scanned linearly. On a match, the sprite itself is returned if it is a T,
        // otherwise its loaded asset if that is a T; otherwise the scan goes on and ends in null.
        T return_val = null;

        foreach (string asset_name in onDemandSprites.Keys)
        {
            if (asset_name == name)
            {
                return_val = onDemandSprites[asset_name] as T;
                if (return_val != null)
                {
                    return return_val;
                }
                else
                {
                    return_val = onDemandSprites[asset_name].GetReference() as T;

                    if (return_val != null)
                    {
                        return return_val;
                    }                    
                }
            }
        }

        return null;
    }
}
