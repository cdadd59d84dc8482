/*
 * Applies the same single-instance rule as Singleton to ConfigResource subclasses, with
 * ConfigResource's own Awake running first.
 */
using UnityEngine;


public abstract class SingletonConfig<T> : ConfigResource where T : ConfigResource
{
    private static T instance;

    virtual protected bool Persistent { get { return true; } }
    private bool SetInstanceToNullOnDestroy { get; set; }

    public static T Instance
    {
        get
        {
            return instance;
        }
    }

    /// <summary>
    /// Subclasses that override Awake or OnDestroy must call the base version, or the instance is
    /// never registered or never cleared.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        this.SetInstanceToNullOnDestroy = true;
        if (this.Persistent)
        {
            DontDestroyOnLoad(this.gameObject);
        }
        if (instance == null)
        {
            instance = this as T;
        }
        else
        {
            Debug.LogError("Trying to create an instance of " + this.name + " but there is already one around!");
            // The duplicate's flag is turned off, so destroying it leaves the registered instance
            // in place.
            this.SetInstanceToNullOnDestroy = false;
            Destroy(this.gameObject);
        }
    }

    virtual protected void OnDestroy()
    {
        if (this.SetInstanceToNullOnDestroy)
        {
            instance = null;
        }
    }
}
