namespace AssetBundles
{
	/// <summary>
	/// A bundle in use, counted per load so that the last unload releases it.
	/// </summary>
	public class LoadedAssetBundle
	{
		public string name;
		public int referencedCount;

		public LoadedAssetBundle(string bundleName)
		{
			name = bundleName;
			referencedCount = 1;
		}
	}
}
