using System.Runtime.InteropServices;

namespace AssetBundles
{
	// Helpers of the asset bundle package.
	public static class Utility
	{
		// Name of the platform folder the bundles are built for.
		public static string GetPlatformName()
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return "Windows";
			}
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				return "OSX";
			}
			return "Linux";
		}
	}
}
