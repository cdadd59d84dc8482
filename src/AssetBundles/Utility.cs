using System.Runtime.InteropServices;

namespace AssetBundles
{
	/// <summary>
	/// Helpers of the asset bundle package.
	/// </summary>
	public static class Utility
	{
		/// <summary>
		/// Name of the platform folder the bundles are built for.
		/// </summary>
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
