// Stand-in for UnityEngine.Debug and its logger (engine not available here): one console line per message.
using System;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

	public interface ILogger
	{
		LogType filterLogType { get; set; }
		bool logEnabled { get; set; }
		void Log(LogType logType, object message);
	}

	public static class Debug
	{
		sealed class ConsoleLogger : ILogger
		{
			public LogType filterLogType { get; set; } = LogType.Log;
			public bool logEnabled { get; set; } = true;
			public void Log(LogType type, object message)
			{
				if (!logEnabled || (type != LogType.Exception && type > filterLogType))
					return;
				string tag = type switch { LogType.Log => "[log] ", LogType.Warning => "[warn] ", LogType.Exception => "[exception] ", LogType.Assert => "[assert] ", _ => "[error] " };
				string text = message is Exception ex ? ex.GetType().Name + ": " + ex.Message + " @ " + FirstFrame(ex) : message?.ToString() ?? "Null";
				string line = tag + text.Replace("\n", " | ");
				Console.WriteLine(line);
				Engine.Log(line);
			}
			// The first frame outside the framework (where the fault shows in the code).
			static string FirstFrame(Exception ex)
			{
				string[] frames = (ex.StackTrace ?? "").Split('\n');
				return (frames.FirstOrDefault(f => !f.TrimStart().StartsWith("at System.")) ?? frames[0]).Trim();
			}
		}

		public static ILogger unityLogger { get; } = new ConsoleLogger();
		public static bool isDebugBuild { get; set; } = true;

		public static void Log(object message) => unityLogger.Log(LogType.Log, message);
		/// <summary>
		/// The context object is ignored in this stub; Unity attaches it to the log entry so the
		/// console can point to that object.
		/// </summary>
		public static void Log(object message, Object context) => unityLogger.Log(LogType.Log, message);
		public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);
		public static void LogWarning(object message, Object context) => unityLogger.Log(LogType.Warning, message);
		public static void LogError(object message) => unityLogger.Log(LogType.Error, message);
		public static void LogError(object message, Object context) => unityLogger.Log(LogType.Error, message);
		public static void LogException(Exception exception) => unityLogger.Log(LogType.Exception, exception);
		public static void LogException(Exception exception, Object context) => unityLogger.Log(LogType.Exception, exception);
		public static void Assert(bool condition)
		{
			if (!condition)
				unityLogger.Log(LogType.Assert, "Assertion failed");
		}
		public static void Assert(bool condition, object message)
		{
			if (!condition)
				unityLogger.Log(LogType.Assert, message);
		}
	}
}
