// Stand-in for UnityEngine.Application, Screen and Caching (engine not available here): settings that read back.
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
	public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

	public static class Application
	{
		public static bool isPlaying => true;
		public static bool isEditor => false;
		public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
		public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
		public static int targetFrameRate { get; set; } = -1;
		public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
		public static string persistentDataPath
		{
			get
			{
				var p = Engine.Settings.DataPath;
				Directory.CreateDirectory(p);
				return p;
			}
		}
		public static string dataPath => Engine.Settings.ContentPath;

		/// <summary>
		/// Only writes a log line in this stub; Unity opens the URL.
		/// </summary>
		public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
		public static void Quit() => Engine.Quit();
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class Screen
	{
		/// <summary>
		/// Settable here and 1280 by 720 until set; in Unity width and height are read-only and
		/// report the real window size.
		/// </summary>
		public static int width { get; set; } = 1280;
		public static int height { get; set; } = 720;
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
	}

	public static class Caching
	{
		public static int expirationDelay { get; set; } = 12960000;
		public static bool ClearCache()
		{
			var dir = Path.Combine(Application.persistentDataPath, "cache");
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			return true;
		}
	}
}
