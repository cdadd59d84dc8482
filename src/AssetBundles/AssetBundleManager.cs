using System;
using System.Collections.Generic;
using UnityEngine;

namespace AssetBundles
{
	/// <summary>
	/// Asset bundle manager: every bundle is present (nothing to download); assets come from the
	/// content folder, scenes by name.
	/// </summary>
	public static class AssetBundleManager
	{
		static Dictionary<string, LoadedAssetBundle> loadedAssetBundles = new Dictionary<string, LoadedAssetBundle>();
		static long manualTotalDownloadSize;

		public static string BaseDownloadingURL { get; set; }

		public static bool Initialised { get; private set; }

		public static bool ManualDownloadSizeMode { get; set; }

		public static long TotalDownloadSize
		{
			get { return ManualDownloadSizeMode ? manualTotalDownloadSize : 0; }
			set { manualTotalDownloadSize = value; }
		}

		public static long DownloadedSize
		{
			get { return TotalDownloadSize; }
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
		/// True when the bundle still has to be downloaded; every bundle is present here.
		/// </summary>
		public static bool IsDownload(string assetBundleName)
		{
			return false;
		}

		public static LoadedAssetBundle GetLoadedAssetBundle(string assetBundleName, out string error)
		{
			error = null;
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
			LoadAssetBundle(assetBundleName);
			return new AssetBundleDownloadOperation(assetBundleName);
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
