/*
 * Batches several on-demand references, starts their loads as coroutines on one MonoBehaviour, and
 * is then polled until all are done or one fails. AddReference fills the batch and Load starts it.
 * Update is called repeatedly, marking items done and running their callbacks. The static Load
 * wraps this cycle in a coroutine and reports failure as a "DownloadFailed" event.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using AssetBundles;

public class OnDemandReferenceLoader
{
    /// <summary>
    /// Every added item; loadedItems is the subset already counted as done.
    /// </summary>
    List<LoadingItem> loadingItems = new List<LoadingItem>();
    List<LoadingItem> loadedItems = new List<LoadingItem>();

    public class LoadingItem
    {
        public IOnDemandReference reference;
        public Action onLoaded;

        public LoadingItem(IOnDemandReference r, Action on_loaded = null)
        {
            reference = r;
            onLoaded = on_loaded;
        }

        public void Load()
        {
            Load(Session.Instance);
        }
        public void Load(MonoBehaviour owner)
        {
            owner.StartCoroutine(reference.Load(owner));
        }


        /// <summary>
        /// Returns false only when the load finished without an asset; a load still running counts
        /// as fine.
        /// </summary>
        public bool Update()
        {
            if (reference.Finished)
            {
                if (reference.IsLoaded)
                {
                    return true;
                }
                return false;
            }

            return true;
        }
    }

    public void AddReference(IOnDemandReference r, Action on_loaded = null)
    {
        loadingItems.Add(new LoadingItem(r, on_loaded));
    }	

    public void Load()
    {
        Load(Session.Instance);
    }

    /// <summary>
    /// Add all references before calling this, because items added later are never started.
    /// </summary>
    public void Load(MonoBehaviour owner)
    {
        loadedItems.Clear();

        foreach (LoadingItem i in loadingItems)
        {
            // References with no bundle name and no guid have nothing to load, so they are counted
            // as done at once.
            if (!i.reference.IsNull)
            {
                i.Load(owner);
            }
            else
            {
                loadedItems.Add(i);
            }
        }
    }

    public bool Update()
    {
        foreach (LoadingItem i in loadingItems)
        {
            // Items already done are skipped, so each onLoaded callback runs at most once.
            if (loadedItems.Contains(i))
            {
                continue;
            }

            if (i.Update())
            {
                if (i.reference.Finished && i.reference.IsLoaded)
                {
                    loadedItems.Add(i);

                    if (i.onLoaded != null)
                    {
                        i.onLoaded();
                    }
                }
            }
            else
            {
                // One failed item stops the pass and reports failure for the whole batch.
                return false;
            }
        }

        Debug.Log(string.Format("[OnDemandReference] Loading OnDemandReferences: {0}/{1}", LoadedCount, loadingItems.Count));

        return true;
    }

    public bool HasLoaded
    {
        get
        {
            // Example: three items, one IsNull and two loaded, give 3 == 3.
            return loadingItems.Count == loadedItems.Count;
        }
    }

    public int LoadedCount
    {
        get
        {
            return loadedItems.Count;
        }
    }

    public int TotalCount
    {
        get
        {
            return loadedItems.Count + loadingItems.Count;
        }
    }

    public static IEnumerator Load(List<IOnDemandReference> l)
    {
        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

        l.ForEach(x => loader.AddReference(x));

        loader.Load();

        while (!loader.HasLoaded)
        {
            if (loader.Update())
            {
                if (loader.HasLoaded)
                {
                    break;
                }

                // Polls once per frame, at the end of the frame.
                yield return new WaitForEndOfFrame();
            }
            else
            {
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                yield break;
            }
        }
    }
}
