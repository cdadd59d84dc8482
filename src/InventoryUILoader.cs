/*
 * Loads an inventory UI asset on demand, instantiates it under this object and activates its state
 * machine. Close reverses this by destroying the instance, unloading the asset and freeing unused
 * assets. The instance field is shared by both coroutines and read by the UI and IsActive
 * properties.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryUILoader : Singleton<InventoryUILoader>
{
    public OnDemandGameObject ui;
    private GameObject instance;

    public void Open()
    {
        StartCoroutine(LoadAndOpen());
    }

    private IEnumerator LoadAndOpen()
    {
        yield return StartCoroutine(ui.Load(this));
        Debug.Log(ui.GetReference());
        instance = Instantiate(ui.GetReference());
        instance.transform.SetParent(transform, false);
        Debug.Log(instance);
        // Waits for the end of the frame, so Activate is sent after the instantiation step.
        yield return new WaitForEndOfFrame();
        instance.GetComponent<StateMachine>().SendEvent("Activate");
    }

    public void Close()
    {
        StartCoroutine(DoUnload());
    }

    private IEnumerator DoUnload()
    {
        Destroy(instance);
        instance = null;
        ui.Unload(true);
        // Destroy is deferred, so the unused-asset sweep waits until the frame ends.
        yield return new WaitForEndOfFrame();
        AsyncOperation async = Resources.UnloadUnusedAssets();
        while (!async.isDone)
        {
            yield return null;
        }
    }

    public InventoryUI UI
    {
        get { return instance != null ? instance.GetComponent<InventoryUI>() : null; }
    }

    public bool IsActive
    {
        // This is false when there is no instance, and false while its state is "Inactive".
        get { return instance != null && instance.GetComponent<StateMachine>().CurrentState != "Inactive"; }
    }
}
