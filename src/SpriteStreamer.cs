using System.Collections;
using UnityEngine;

/// <summary>
/// MonoBehaviour used to load an on demand sprite  and display it in an attached Image component
/// 
/// Can also run a callback method when the sprite has been loaded
/// </summary>
public class SpriteStreamer : MonoBehaviour, IOnDemandDisplayStatus // ui component to load sprite from on demand sprite set property
{
	public System.Action onComplete;
	private UnityEngine.UI.Image image;	// the image used to display the sprite
	private OnDemandSprite sprite;		// the on demand sprite
	public OnDemandSprite Sprite
	{
		get
		{
			return this.sprite;
		}
		set 
		{
			// The old sprite is unloaded only if this component actually loaded it; the new one is
			// always loaded afresh on the next Update.
			if(this.sprite != value && this.sprite != null)
			{
				if(this.loadingState == LoadingState.Loaded)
				{
					if(!this.sprite.IsNull)
					{
						this.sprite.Unload(true);
					}
				}
			}
			this.loadingState = LoadingState.Loading;
			this.sprite = value;
		}
	}

    void Awake()
    {
		this.image = this.GetComponent<UnityEngine.UI.Image>();
    }

	private enum LoadingState
	{
		Loading,
		Loaded,
		Unloading,
		Unloaded,
	}

	public bool isReadyToDisplay
	{
		get
		{
			return this.loadingState == LoadingState.Loaded && this.Sprite.GetReference() != null && this.image && this.image.sprite == this.Sprite.GetReference();
		}
	}

	private LoadingState loadingState = LoadingState.Unloaded;

	/// <summary>
	/// Re-enabling before the deferred unload runs cancels it by returning to Loaded.
	/// </summary>
	void OnEnable()
	{
		if(this.loadingState == LoadingState.Unloaded)
		{
			this.loadingState = LoadingState.Loading;
		}
		else if(this.loadingState == LoadingState.Unloading)
		{
			this.loadingState = LoadingState.Loaded;
		}
	}

	void OnDisable()
	{
		// A load that has not started yet is simply dropped when disabled.
		if(this.loadingState == LoadingState.Loading)
		{
			this.loadingState = LoadingState.Unloaded;
		}
		else if(this.loadingState == LoadingState.Loaded)
		{
			this.loadingState = LoadingState.Unloading;
			// Without a Session instance nothing is scheduled and the state stays Unloading until
			// enabled again or destroyed.
			if(Singleton<Session>.Instance != null)
			{
				Singleton<Session>.Instance.StartCoroutine(this.UnloadSpriteNextFrame());
			}
		}
	}

	void OnDestroy()
	{
		if(this.Sprite != null)
		{
			if(this.loadingState == LoadingState.Loaded || this.loadingState == LoadingState.Unloading)
			{
				this.Sprite.Unload(true);
			}
			this.loadingState = LoadingState.Unloaded;
		}
	}

	IEnumerator UnloadSpriteNextFrame()
	{
		// smooth over the transition by waiting for a frame before unloading the sprite
		// (cannot do this with WaitForSeconds because event may occur during state switch)
		yield return new WaitForEndOfFrame();

		// The state check lets a re-enable during the wait cancel the unload.
		if(this.Sprite != null && this.loadingState == LoadingState.Unloading)
		{
			this.Sprite.Unload(true);	// unload immediately
			this.loadingState = LoadingState.Unloaded;
		}
	}

	private IEnumerator LoadAndSetSprite(IEnumerator load_coroutine)
	{
		yield return load_coroutine;

		// This check is needed because we might destroy the object before the coroutine finishes.
		if(this.Sprite.GetReference() != null && this != null)
		{
			if(this.image == null)
			{
				this.image = this.GetComponent<UnityEngine.UI.Image>();
			}
			if (this.image != null)
			{
				this.image.sprite = this.Sprite.GetReference ();
			}
		}
		if (this != null && this.onComplete != null)
		{
			this.onComplete.Invoke();
		}
	}

    void Start()
    {
       Update();
    }

	void Update()
    {
        if(this.Sprite != null)
        {
            if(this.loadingState == LoadingState.Loading)
            {
					// Load is created first; if the reference already exists the sprite is applied
					// immediately and the loader runs in the background, otherwise it is applied
					// after loading completes.
					IEnumerator load_coroutine = this.Sprite.Load(Singleton<Session>.Instance);
				if(this.Sprite.GetReference() != null)
                {
						Singleton<Session>.Instance.StartCoroutine(load_coroutine);
					if(this.image == null)
					{
						this.image = this.GetComponent<UnityEngine.UI.Image>();
					}
					if(this.image != null)
					{
						this.image.sprite = this.Sprite.GetReference();
					}
					if (this.onComplete != null)
					{
						this.onComplete.Invoke();
					}
                }
                else
                {
						Singleton<Session>.Instance.StartCoroutine(this.LoadAndSetSprite(load_coroutine));
                }
					// Marked Loaded right away even when loading is still running, so this block
					// runs only once per sprite.
					this.loadingState = LoadingState.Loaded;
            }
        }
    }
}
