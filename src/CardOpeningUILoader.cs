/*
 * Loads the card-opening UI and its background on demand, wires the background into CardOpeningUI
 * and hands the instance to a callback. Unload destroys both instances, releases the assets and
 * waits for Resources.UnloadUnusedAssets to finish.
 */
using System.Collections;
using UnityEngine;

public class CardOpeningUILoader : Singleton<CardOpeningUILoader>
{
    public OnDemandGameObject ui;
    public OnDemandGameObject background;
    public Transform backgroundCanvas;
    GameObject uiInstance;
    GameObject backgroundInstance;

    public void Load(System.Action<CardOpeningUI> action)
    {
        StartCoroutine(DoLoad(action));
    }

    IEnumerator DoLoad(System.Action<CardOpeningUI> action)
    {
        // The two assets load one after the other, and instantiation waits for both.
        yield return StartCoroutine(ui.Load(this));
        yield return StartCoroutine(background.Load(this));

        uiInstance = Instantiate(ui.GetReference()) as GameObject;
        backgroundInstance = Instantiate(background.GetReference()) as GameObject;
        backgroundInstance.transform.SetParent(backgroundCanvas, false);

        // Assigned after Instantiate, which is why CardOpeningUI registers Background in Start
        // rather than Awake.
        uiInstance.GetComponent<CardOpeningUI>().Background = backgroundInstance;
        uiInstance.transform.SetParent(transform, false);

        yield return new WaitForEndOfFrame();

        action(uiInstance.GetComponent<CardOpeningUI>());
    }

    public void Unload()
    {
        StartCoroutine(DoUnload());
    }

    IEnumerator DoUnload()
    {
        Destroy(uiInstance);
        uiInstance = null;
        Destroy(backgroundInstance);
        backgroundInstance = null;

        ui.Unload(true);
        background.Unload(true);

        yield return new WaitForEndOfFrame();
        // Polled each frame until Unity finishes freeing assets that are no longer referenced.
        AsyncOperation op = Resources.UnloadUnusedAssets();
        while (!op.isDone)
            yield return null;
    }
}
