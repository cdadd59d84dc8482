/*
 * Tracks whether a named asset bundle is available by polling AssetBundleManager. Each lookup
 * returns the loaded bundle, or null, and writes any download error into m_DownloadingError
 * through its out parameter.
 */
using UnityEngine;

namespace AssetBundles
{
	public class AssetBundleDownloadOperation : AssetBundleLoadOperation
	{
		private string m_AssetBundleName;
		private string m_DownloadingError;

		public AssetBundleDownloadOperation(string assetbundleName)
		{
			this.m_AssetBundleName = assetbundleName;
		}

		public override bool Update()
		{
			return AssetBundleManager.GetLoadedAssetBundle (this.m_AssetBundleName, out this.m_DownloadingError) == null;
		}

		public override bool IsDone()
		{
			// Once an error is recorded, the operation counts as done but not successful, and the
			// error is logged on every later check.
			if (this.m_DownloadingError != null) {
				Debug.LogError (this.m_DownloadingError);
				return true;
			}
			return AssetBundleManager.GetLoadedAssetBundle (this.m_AssetBundleName, out this.m_DownloadingError) != null;
		}

		public override bool CompletedSuccessfully()
		{
			return this.IsDone () && this.m_DownloadingError == null;
		}
	}
}
