/*
 * Base for MonoBehaviours that keep one static instance. The first Awake registers itself; any
 * later one logs an error and destroys its own GameObject. OnDestroy clears the instance only for
 * the registered object.
 */
using UnityEngine;


public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour {

    private static T instance;
    virtual protected bool Persistent { get { return true; } }
    private bool SetInstanceToNullOnDestroy { get; set; }

    public static T Instance {
        get
        {
            return instance;
        }
    }

    protected virtual void Awake() {
        this.SetInstanceToNullOnDestroy = true;
        // This runs before the duplicate check, so a duplicate is also marked DontDestroyOnLoad
        // before it is destroyed.
        if (this.Persistent) {
            DontDestroyOnLoad (this.gameObject);
        }
        if (instance == null) {
            instance = this as T;
        } else {
            Debug.LogError ("Trying to create an instance of " + this.name + " but there is already one around!");
            // Keeps the duplicate's destruction from clearing the live instance.
            this.SetInstanceToNullOnDestroy = false;
            Destroy (this.gameObject);
        }
    }
            
    protected virtual void OnDestroy() {
        if (this.SetInstanceToNullOnDestroy) {
            instance = null;
        }
    }
}
