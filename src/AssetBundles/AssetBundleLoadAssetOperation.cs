namespace AssetBundles
{
	/// <summary>
	/// Loading of one asset from a bundle; here the asset is read from the content folder at once.
	/// </summary>
	public class AssetBundleLoadAssetOperation : AssetBundleLoadOperation
	{
		protected UnityEngine.Object asset;

		public AssetBundleLoadAssetOperation(UnityEngine.Object loaded)
		{
			asset = loaded;
		}

		public T GetAsset<T>() where T : UnityEngine.Object
		{
			return asset as T;
		}

		public override bool Update()
		{
			return false;
		}

		public override bool IsDone()
		{
			return true;
		}

		public override bool CompletedSuccessfully()
		{
			return asset != null;
		}
	}
}
