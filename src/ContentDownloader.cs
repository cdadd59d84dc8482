/*
 * Sets where asset bundles come from, loads per-bundle sizes, initialises the asset bundle
 * manager, and offers user-confirmed cache clearing and bulk download of remote bundles.
 * Initialise must run first. It sets the bundle directory and remote URL, waits until
 * bundle_sizes.json has filled bundleSizes, then initialises the manifest and sends Success or
 * NetworkFailure to the session state machine. GetBundleSize and DoDownloadAll read that size
 * table. Cache clearing is deferred through a PlayerPrefs flag that Awake acts on at the next
 * launch.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using System;
using System.Linq;
using BestHTTP;
using AssetBundles;

public class ContentDownloader : SingletonConfig<ContentDownloader>
{
	/// <summary>
	/// Every known bundle name, from config. Lookups lowercase only the argument, so only lowercase
	/// entries can match.
	/// </summary>
	[JsonProperty]
	[HideInInspector]
	[SerializeField]
	List<string> bundles;
	
	/// <summary>
	/// Bundles listed here are left out of RemoteBundles, so AllDownloaded never checks them and
	/// DoDownloadAll never fetches them.
	/// </summary>
	[JsonProperty]
	[SerializeField]
	List<string> localBundles;

	/// <summary>
	/// A new list is built on each access: bundles minus localBundles. For example, bundles {a,b,c}
	/// with local {b} gives {a,c}.
	/// </summary>
	List<string> RemoteBundles
	{
		get { return bundles.FindAll(x => !localBundles.Contains(x)); }
	}
	
	[JsonProperty]
	public string version;
	
	/// <summary>
	/// Copied into Caching.expirationDelay in Awake, before any pending cache clear runs.
	/// </summary>
	[JsonProperty]
	public int expirationDelay;
	
	bool contentDownloaded = false;
	
	bool patched = false;

	public List<string> LocalBundles
	{
		get { return localBundles; }
	}
	
	public bool Downloading
	{
		get;
		private set;
	}
	
	public int CurrentBundle
	{
		get;
		private set;
	}
	
	public bool Initialised
	{
		get;
		private set;
	}
	
	public override void LoadConfig(string s)
	{
		// Only the first config string is applied; the patched flag turns later calls into no-ops.
		if (patched)
			return;
		
		patched = true;
		
		base.LoadConfig(s);
	}

	protected override void Awake()
	{
		// Set before base.Awake so the base class sees it; Initialise calls ApplyConfigPatches
		// itself instead.
		patchOnAwake = false;
		
		base.Awake();
		
		Downloading = false;
		Initialised = false;
		Caching.expirationDelay = expirationDelay;
		
		if (PlayerPrefs.GetInt("clean_cache", 0) == 1) // Must wait until here to do it so that it matches the expiration delay
		{
			bool result = Caching.ClearCache();
			Debug.Log("Cleaning cache result: " + result);
		}
		
		// The flag is reset every launch, so one request from CleanCache causes at most one clear.
		PlayerPrefs.SetInt("clean_cache", 0);
	}
	
	Dictionary<string, long> bundleSizes;
	/// <summary>
	/// Case-insensitive linear search of the size table. It returns 0 with a warning both before
	/// the table is loaded and for an unknown bundle, so a 0 cannot tell a missing entry from an
	/// empty bundle.
	/// </summary>
	public long GetBundleSize(string bundle)
	{
		if (bundleSizes == null)
		{
			Debug.LogWarning("Trying to get the size of a bundle but sizes haven't been initialised");
			return 0;
		}
		foreach (string bund in bundleSizes.Keys)
		{
			if (bund.ToLower() == bundle.ToLower())
				return bundleSizes[bund];
		}
		Debug.LogWarning("Could not find size info for bundle " + bundle);
		return 0;
	}

	public bool IsBundle(string bundle)
	{
		return bundles.Contains(bundle.ToLower());
	}
	
	public bool IsRemoteBundle (string bundle)
	{
		return RemoteBundles.Contains(bundle.ToLower());		
	}

	/// <summary>
	/// Coroutine whose step order matters, because bundle URLs depend on the directory and URI set
	/// first. It then waits frame by frame until the size request's callback has filled
	/// bundleSizes.
	/// </summary>
	public IEnumerator Initialise (Session.ServerType server_type)
	{
		ApplyConfigPatches();
		
		AssetBundleManager.SetSourceAssetBundleDirectory(string.Format("/{0}/{1}/", "AssetBundles", Utility.GetPlatformName()));

        SetRemoteUri(server_type);

		// Sizes are fetched only once; a later call reuses the loaded table.
		if (bundleSizes == null)
		{
	        HTTPRequest req = new HTTPRequest(new Uri(AssetBundleManager.GetBundleUrl("bundle_sizes.json")), BestHTTP.HTTPMethods.Get, delegate(HTTPRequest request, HTTPResponse response) {

                if (response != null && response.IsSuccess)
                {
					bundleSizes = JsonConvert.DeserializeObject<Dictionary<string, long>>(response.DataAsText);
                }
                else
                {
					Session.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure");
                }
            });

            req.UseAlternateSSL = true;
			
			req.Send();
		}

		while (bundleSizes == null)
			yield return new WaitForEndOfFrame();

        AssetBundleLoadManifestOperation init_request = AssetBundleManager.Initialize();

        // A null operation means there is nothing to wait for, so Initialised is set and Success
        // is sent straight away.
        if (init_request != null)
        {
            yield return StartCoroutine(init_request);

            if (AssetBundleManager.Initialised)
            {
                Initialised = true;
                Debug.Log("AssetBundle Manager initialised");
                Session.Instance.GetComponent<StateMachine>().SendEvent("Success");
            }
            else
            {
                Session.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure");
            }
        }
        else
        {
            Initialised = true;

            Session.Instance.GetComponent<StateMachine>().SendEvent("Success");
        }
	
		// Localisation starts after either Success or NetworkFailure has been sent.
		yield return StartCoroutine(LocalisationManager.Instance.Initialise());
	}

	/// <summary>
	/// Picks the bundle base URL by server type. Local points at the session's local server on port
	/// 7888, with no version. Other listed types append their folder and then the config version,
	/// e.g. Staging with version "1.2" gives base + "staging/1.2/". A type that is not listed gets
	/// only the version appended to the base.
	/// </summary>
	private void SetRemoteUri (Session.ServerType server_type)
	{
		string server_uri = "https://assets-cdn.example/bh2-assetbundles/";
		if (server_type == Session.ServerType.Local)
		{
			server_uri = string.Format("http://{0}:7888/", Session.Instance.LocalServerIP);
		}
		else if (server_type == Session.ServerType.Staging)
		{
			server_uri = server_uri + "staging/";
		}
		else if (server_type == Session.ServerType.Release)
		{
			server_uri = server_uri + "release/";
		}
		else if (server_type == Session.ServerType.Production)
		{
			server_uri = server_uri + "production/";
		}
		else if (server_type == Session.ServerType.Submission)
		{
			server_uri = server_uri + "submission/";
		}

		if (server_type != Session.ServerType.Local)
		{
			server_uri = server_uri + version;
		}
		
		// Adds a trailing slash when the version lacks one, so bundle names can be appended
		// directly.
		if (!server_uri.EndsWith("/"))
		{
			server_uri += "/";
		}
		
		AssetBundleManager.SetSourceAssetBundleURL(server_uri);
	}

	/// <summary>
	/// Only schedules the clear: Yes stores and saves the clean_cache flag, and Awake acts on it at
	/// the next start.
	/// </summary>
	public void CleanCache()
	{
		MessageBoxManager.Instance.Enqueue("SETTINGS_CLEAR_CACHE_DESC".Localise(),
			false,
			new List<MessageBox.ButtonData>() {
			new MessageBox.ButtonDataAction("FE_YES".Localise(), delegate(MessageBox.ButtonData o) {
				PlayerPrefs.SetInt("clean_cache", 1);
				
				PlayerPrefs.Save();
				
			}, MessageBox.ButtonData.ButtonType.Generic),
			new MessageBox.ButtonDataAction("FE_NO".Localise(), delegate(MessageBox.ButtonData o) {}, MessageBox.ButtonData.ButtonType.Cancel)});
	}
	
	public void DownloadAll()
	{
		MessageBoxManager.Instance.Enqueue("SETTINGS_DOWNLOAD_ALL_DESC".Localise(),
			false,
			new List<MessageBox.ButtonData>() {
			new MessageBox.ButtonDataAction("FE_YES".Localise(), delegate(MessageBox.ButtonData o) {

				StartCoroutine(DoDownloadAll());
				
			}, MessageBox.ButtonData.ButtonType.Generic),
			new MessageBox.ButtonDataAction("FE_NO".Localise(), delegate(MessageBox.ButtonData o) {}, MessageBox.ButtonData.ButtonType.Cancel)});
	}
	
	/// <summary>
	/// True when no remote bundle still reports needing a download; also true when there are no
	/// remote bundles.
	/// </summary>
	public bool AllDownloaded
	{
		get
		{	
			foreach (string b in RemoteBundles)
			{
				if (AssetBundleManager.IsDownload(b))
				{
					return false;
				}
			}
			return true;
		}
	}
	
	/// <summary>
	/// Collects the remote bundles that still need downloading and totals their sizes for the
	/// manager's manual progress mode, e.g. sizes 3 and 5 give TotalDownloadSize 8. Bundles
	/// download one after another, and each one is unloaded as soon as it succeeds. The first
	/// failure shows a message, pops the connecting UI, leaves manual mode and stops, leaving later
	/// bundles untried.
	/// </summary>
	IEnumerator DoDownloadAll()
	{
		List<string> downloads = new List<string>();
		long total_size = 0;
		foreach (string b in RemoteBundles)
		{
			if (AssetBundleManager.IsDownload(b))
			{
				downloads.Add(b);
				total_size += GetBundleSize(b);
			}
		}
		
		// With nothing to fetch, it returns before touching manual size mode or the connecting UI.
		if (downloads.Count == 0)
			yield break;
		
		AssetBundleManager.ManualDownloadSizeMode = true;
		AssetBundleManager.TotalDownloadSize = total_size;
		ConnectingUI.Instance.Push();
		
		foreach (string b in downloads)
		{
			var operation = AssetBundleManager.DownloadAsync(b);
			
			while (!operation.IsDone())
			{
				yield return new WaitForEndOfFrame();
			}

			if (operation.CompletedSuccessfully())
			{
				AssetBundleManager.UnloadAssetBundle(b, true);
			}
			else
			{
				MessageBoxManager.Instance.Enqueue(LocalisationManager.Instance.GetLocalisedText("SESSION_DOWNLOAD_FAILED"),
					true,
					new List<MessageBox.ButtonData>() {
						new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
					});
				
				ConnectingUI.Instance.Pop();
				AssetBundleManager.ManualDownloadSizeMode = false;
				yield break;
			}
		}
		
		ConnectingUI.Instance.Pop();
		
		AssetBundleManager.ManualDownloadSizeMode = false;
		
		// Hides the Download All button's parent only after every bundle has succeeded.
		Settings.Instance.downloadAllButton.transform.parent.gameObject.SetActive(false);
	}
}
