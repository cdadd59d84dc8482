using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BestHTTP;
using UnityEngine;

namespace AssetBundles
{
	/// <summary>
	/// Asset bundle manager: a remote bundle (ContentDownloader's) is downloaded once into the
	/// cache folder that Caching clears; assets come from the content folder, scenes by name.
	/// </summary>
	public static class AssetBundleManager
	{
		static Dictionary<string, LoadedAssetBundle> loadedAssetBundles = new Dictionary<string, LoadedAssetBundle>();
		static Dictionary<string, string> downloadingErrors = new Dictionary<string, string>();
		// Bundles being downloaded, with their sizes from bundle_sizes.json.
		static Dictionary<string, long> downloadingSizes = new Dictionary<string, long>();
		static long manualTotalDownloadSize;
		static long downloadedSize;

		public static string BaseDownloadingURL { get; set; }

		public static bool Initialised { get; private set; }

		public static bool ManualDownloadSizeMode { get; set; }

		/// <summary>
		/// The bytes to download: the size set in manual mode, else the sizes of the bundles being
		/// downloaded.
		/// Setting it starts counting the downloaded bytes anew.
		/// </summary>
		public static long TotalDownloadSize
		{
			get { return ManualDownloadSizeMode ? manualTotalDownloadSize : downloadingSizes.Values.Sum(); }
			set
			{
				manualTotalDownloadSize = value;
				downloadedSize = 0;
			}
		}

		/// <summary>
		/// The bytes of the bundles downloaded since the total was set.
		/// </summary>
		public static long DownloadedSize
		{
			get { return downloadedSize; }
		}

		static string CachePath(string assetBundleName)
		{
			return Path.Combine(Application.persistentDataPath, "cache", assetBundleName);
		}

		public static void SetSourceAssetBundleDirectory(string relativePath)
		{
			BaseDownloadingURL = relativePath;
		}

		public static void SetSourceAssetBundleURL(string absolutePath)
		{
			BaseDownloadingURL = absolutePath.EndsWith("/") ? absolutePath : absolutePath + "/";
		}

		public static string GetBundleUrl(string bundleName)
		{
			return BaseDownloadingURL + bundleName;
		}

		public static AssetBundleLoadManifestOperation Initialize()
		{
			Initialised = true;
			return new AssetBundleLoadManifestOperation();
		}

		/// <summary>
		/// True when the bundle is a remote one not in the cache yet.
		/// </summary>
		public static bool IsDownload(string assetBundleName)
		{
			return ContentDownloader.Instance != null && ContentDownloader.Instance.IsRemoteBundle(assetBundleName) && !File.Exists(CachePath(assetBundleName));
		}

		public static LoadedAssetBundle GetLoadedAssetBundle(string assetBundleName, out string error)
		{
			downloadingErrors.TryGetValue(assetBundleName ?? string.Empty, out error);
			LoadedAssetBundle bundle;
			loadedAssetBundles.TryGetValue(assetBundleName ?? string.Empty, out bundle);
			return bundle;
		}

		static void LoadAssetBundle(string assetBundleName)
		{
			string key = assetBundleName ?? string.Empty;
			LoadedAssetBundle bundle;
			if (loadedAssetBundles.TryGetValue(key, out bundle))
			{
				bundle.referencedCount++;
			}
			else
			{
				loadedAssetBundles[key] = new LoadedAssetBundle(key);
			}
		}

		public static void UnloadAssetBundle(string assetBundleName, bool unloadAllLoadedObjects)
		{
			LoadedAssetBundle bundle;
			if (loadedAssetBundles.TryGetValue(assetBundleName ?? string.Empty, out bundle) && --bundle.referencedCount <= 0)
			{
				loadedAssetBundles.Remove(bundle.name);
			}
		}

		public static AssetBundleLoadOperation DownloadAsync(string assetBundleName)
		{
			if (!IsDownload(assetBundleName))
			{
				LoadAssetBundle(assetBundleName);
			}
			else if (!downloadingSizes.ContainsKey(assetBundleName))
			{
				Download(assetBundleName);
			}
			return new AssetBundleDownloadOperation(assetBundleName);
		}

		// Fetches the bundle from the asset server into the cache; the bundle loads once it is there.
		static void Download(string assetBundleName)
		{
			downloadingErrors.Remove(assetBundleName);
			if (!ManualDownloadSizeMode && downloadingSizes.Count == 0)
			{
				downloadedSize = 0;
			}
			downloadingSizes[assetBundleName] = ContentDownloader.Instance.GetBundleSize(assetBundleName);
			HTTPRequest request = new HTTPRequest(new Uri(GetBundleUrl(assetBundleName)), HTTPMethods.Get, (req, response) =>
			{
				downloadingSizes.Remove(assetBundleName);
				if (response == null || !response.IsSuccess)
				{
					downloadingErrors[assetBundleName] = "Downloading bundle " + assetBundleName + " failed: " + (response == null ? "no response" : response.StatusCode + " " + response.Message);
					return;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(CachePath(assetBundleName)));
				File.WriteAllBytes(CachePath(assetBundleName), response.Data);
				downloadedSize += response.Data.Length;
				Debug.Log("Downloaded bundle " + assetBundleName + " (" + response.Data.Length + " bytes)");
				LoadAssetBundle(assetBundleName);
			});
			request.Send();
		}

		public static AssetBundleLoadAssetOperation LoadAssetAsync(string assetBundleName, string assetName, Type type)
		{
			LoadAssetBundle(assetBundleName);
			string path = string.IsNullOrEmpty(assetBundleName) ? assetName : assetBundleName + "/" + assetName;
			UnityEngine.Object asset = Resources.Load(path, type);
			if (asset == null)
			{
				Debug.LogError("There is no asset with name \"" + assetName + "\" in " + assetBundleName);
			}
			return new AssetBundleLoadAssetOperation(asset);
		}

		public static AssetBundleLoadOperation LoadLevelAsync(string assetBundleName, string levelName, bool isAdditive)
		{
			LoadAssetBundle(assetBundleName);
			return new AssetBundleLoadLevelOperation(levelName, isAdditive);
		}
	}
}
