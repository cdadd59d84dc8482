namespace AssetBundles
{
	// A bundle in use, counted per load so that the last unload releases it.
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
