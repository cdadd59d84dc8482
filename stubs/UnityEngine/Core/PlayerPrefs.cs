// Stand-in for UnityEngine.PlayerPrefs (engine not available here): key/values kept in one JSON file under persistentDataPath.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static Dictionary<string, JValue> values;
		static string loadedFrom;

		static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

		static Dictionary<string, JValue> Values
		{
			get
			{
				var path = FilePath;
				if (values == null || loadedFrom != path)
				{
					values = new Dictionary<string, JValue>();
					loadedFrom = path;
					if (File.Exists(path))
						foreach (var p in JObject.Parse(File.ReadAllText(path)).Properties())
							if (p.Value is JValue v)
								values[p.Name] = v;
				}
				return values;
			}
		}

		internal static void ClearCache()
		{
			values = null;
			loadedFrom = null;
		}

		static void Set(string key, JValue v)
		{
			Values[key] = v;
			// Every Set rewrites the whole file at once, while Unity keeps changes in memory until
			// Save is called or the application quits.
			Save();
		}

		public static void SetInt(string key, int value) => Set(key, new JValue(value));
		public static void SetFloat(string key, float value) => Set(key, new JValue((double)value));
		public static void SetString(string key, string value) => Set(key, new JValue(value ?? ""));
		public static int GetInt(string key) => GetInt(key, 0);
		public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v.Type == JTokenType.Integer ? (int)(long)v.Value : defaultValue;
		public static float GetFloat(string key) => GetFloat(key, 0f);
		public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && v.Type == JTokenType.Float ? (float)(double)v.Value : defaultValue;
		public static string GetString(string key) => GetString(key, "");
		public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v.Type == JTokenType.String ? (string)v.Value : defaultValue;
		public static bool HasKey(string key) => Values.ContainsKey(key);
		public static void Save()
		{
			var o = new JObject();
			foreach (var kv in Values)
				o[kv.Key] = kv.Value;
			File.WriteAllText(FilePath, o.ToString(Formatting.Indented));
		}
	}
}
