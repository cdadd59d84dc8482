namespace AssetBundles
{
	/// <summary>
	/// Loading of the bundle manifest; no manifest is downloaded here, so it completes at once.
	/// </summary>
	public class AssetBundleLoadManifestOperation : AssetBundleLoadAssetOperation
	{
		public AssetBundleLoadManifestOperation() : base(null)
		{
		}

		public override bool CompletedSuccessfully()
		{
			return AssetBundleManager.Initialised;
		}
	}
}
